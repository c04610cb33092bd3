using System.Text.Json.Nodes;

namespace VelriFen.Setup.Core.Tests;

// Audio.
public class AudioTests
{
    /// <summary>
    /// Four sources: two WASAPI ones that need edits, one output already pinned with timing off,
    /// and a non-WASAPI source that the calls below pass over.
    /// </summary>
    private const string Scene = """
        {"sources":[
          {"name":"Mic/Aux","id":"wasapi_input_capture","settings":{"device_id":"default"}},
          {"name":"Desktop Audio","id":"wasapi_output_capture","settings":{"device_id":"gone"}},
          {"name":"FiveM Voice","id":"wasapi_output_capture","settings":{"device_id":"{out}","use_device_timing":false}},
          {"name":"Game","id":"game_capture"}
        ]}
        """;

    /// <summary>
    /// The default capture device is listed second, so a pick that took the first capture entry
    /// would give {mic2} instead of {mic}.
    /// </summary>
    private static readonly AudioEndpoint[] Devices =
    {
        new() { Id = "{mic2}", Name = "Headset", Capture = true, Hertz = 16_000 },
        new() { Id = "{mic}", Name = "Mic", Capture = true, IsDefault = true, Hertz = 48_000 },
        new() { Id = "{out}", Name = "Speakers", Render = true, Hertz = 44_100 },
    };

    [Fact]
    public void EditPinsDefaultAndStaleDevicesAndTurnsTimingOff()
    {
        var root = (JsonObject)JsonNode.Parse(Scene)!;
        var known = new HashSet<string>(Devices.Select(d => d.Id));
        // Mic/Aux says "default" and gets the default capture id. Desktop Audio names an id
        // missing from known and gets the render id. FiveM Voice already matches, so the note
        // never names it.
        var result = AudioPin.Edit(root, AudioPin.DefaultId(Devices, true), AudioPin.DefaultId(Devices, false), known);

        Assert.True(result.Changed);
        Assert.Equal("Mic/Aux pinned to {mic}. Desktop Audio pinned to {out}. Desktop Audio device timestamps off.", result.Note);
        Assert.Equal("{out}", (string?)root["sources"]![1]!["settings"]!["device_id"]);
        // A second pass has nothing left to change.
        Assert.False(AudioPin.Edit(root, "{mic}", "{out}", known).Changed);
    }

    [Fact]
    public void EditWithoutAKnownListLeavesNamedPinsAlone()
    {
        var root = (JsonObject)JsonNode.Parse(Scene)!;
        // With no known set, a named id stays even when no device has it, and a null capture id
        // leaves "default" as it is.
        AudioPin.Edit(root, null, "{out}");
        Assert.Equal("gone", (string?)root["sources"]![1]!["settings"]!["device_id"]);
        Assert.Equal("default", (string?)root["sources"]![0]!["settings"]!["device_id"]);
    }

    [Fact]
    public void ReviewFlagsDefaultsMissingDevicesAndRates()
    {
        var review = AudioPin.Review(Scene, true, Devices);
        Assert.True(review.UsesDefault);
        Assert.True(review.DeviceMissing);
        Assert.Equal("Desktop Audio gone", review.MissingDetail);
        // Desktop Audio has no use_device_timing key, which counts as timing on.
        Assert.True(review.DeviceTimingOn);
        Assert.Equal("Speakers is 44100 Hz.", review.OutputDetail);
        Assert.True(review.Mic16k);

        // Without a device list nothing is called missing or off-rate.
        var unlisted = AudioPin.Review(Scene, false, Devices);
        Assert.False(unlisted.DeviceMissing);
        Assert.False(unlisted.OutputOffRate);
        // Unparsable scene text gives an empty review rather than an exception.
        Assert.False(AudioPin.Review("{", true, Array.Empty<AudioEndpoint>()).UsesDefault);
    }

    [Fact]
    public void RatesListTheWasapiSources()
    {
        // Only the wasapi sources come back, in scene order. Game is dropped.
        var sources = AudioRates.FromScene(Scene);
        Assert.Equal(new[] { "Mic/Aux", "Desktop Audio", "FiveM Voice" }, sources.Select(s => s.Name));
        Assert.Equal("gone", sources[1].DeviceId);
        Assert.Empty(AudioRates.FromScene("not json"));
    }
}

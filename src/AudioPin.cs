using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelriFen.Setup.Core;

/// <summary>
/// Pins Desktop Audio and Mic/Aux to named devices, and stops device timestamps on
/// a 48 kHz output. On OBS 32 the device rate is the audio base rate, and a
/// 44.1 kHz device turns into mistimed audio that the NVENC muxer rejects.
/// This changes which device a capture uses, so it always asks first.
/// Device IDs go from obs-cli, never hardcoded. --config only reaches profile
/// parameters, not an input's settings, so the scene file is edited offline:
/// OBS is closed, and closed is also the only state Testicle tolerates.
/// </summary>
public static class AudioPin
{
    /// <summary>
    /// Note joins one sentence per change, in visit order. When nothing changed it is a fixed
    /// message instead.
    /// </summary>
    public readonly record struct Result(bool Changed, string Note);

    /// <summary>What the current pin choices would change, shown before the dialog.</summary>
    public readonly record struct AudioReview(
        bool UsesDefault,
        bool DeviceMissing,
        string MissingDetail,
        bool DeviceTimingOn,
        bool OutputOffRate,
        string OutputDetail,
        bool Mic16k,
        bool AppAudio);

    /// <summary>
    /// A specific device id, or the literal "default" in the scene file,
    /// which tracks the Windows default device instead of pinning one.
    /// </summary>
    public const string DefaultDevice = "default";

    /// <summary>
    /// Null, blank and "default" in any case all count as tracking the Windows default, so a source
    /// with no device_id is treated like "default".
    /// </summary>
    public static bool IsDefault(string? deviceId) =>
        string.IsNullOrWhiteSpace(deviceId) || deviceId.Equals(DefaultDevice, StringComparison.OrdinalIgnoreCase);

    /// <summary>Id of the Windows default endpoint of that direction, else the first listed one.</summary>
    public static string? DefaultId(IEnumerable<AudioEndpoint> devices, bool capture)
    {
        // Holds the first device of the right direction that has an id. A default device seen
        // later still wins over it. Null when no such device has an id.
        AudioEndpoint? firstWithId = null;
        foreach (var device in devices)
        {
            if (capture ? !device.Capture : !device.Render) continue;
            // A default device with a blank id is skipped, so the fallback can be a non-default
            // device.
            if (string.IsNullOrWhiteSpace(device.Id)) continue;
            if (device.IsDefault) return device.Id;
            firstWithId ??= device;
        }
        return firstWithId?.Id;
    }

    /// <summary>
    /// Pins Mic/Aux and Desktop Audio. An output capture named FiveM Voice
    /// gets its device timestamps turned off as well.
    /// Blank means leave a side alone: pinning a guess could name a device
    /// that is not plugged in.
    /// </summary>
    public static Result Edit(JsonObject root, string? micId, string? outputId,
                              IReadOnlySet<string>? knownIds = null)
    {
        var notes = new List<string>();
        var changed = false;

        // Only the root object and the objects directly in its sources array are visited; nothing
        // deeper is walked.
        Visit(root, micId, outputId, knownIds, notes, ref changed);
        if (root["sources"] is JsonArray groups)
        {
            foreach (var node in groups)
            {
                if (node is JsonObject nested) Visit(nested, micId, outputId, knownIds, notes, ref changed);
            }
        }

        return changed
            ? new Result(true, string.Join(" ", notes))
            : new Result(false, "Audio devices were already pinned, and output captures were not using device timestamps.");
    }

    /// <summary>
    /// What the current named pins would change, for the review before the
    /// dialog. Counted once on this side and once in Setup.ps1.
    /// </summary>
    public static AudioReview Review(string? sceneJson, bool devicesListed,
                                     IReadOnlyList<AudioEndpoint> devices)
    {
        // Presence is checked ignoring case, the same way pins are compared in Visit.
        var present = new HashSet<string>(devices.Select(device => device.Id), StringComparer.OrdinalIgnoreCase);
        var usesDefault = false;
        var missing = new List<string>();
        var timingOn = false;
        var appAudio = false;

        // A blank scene, unparsable text or a non-object root leaves every scene flag false.
        if (!string.IsNullOrWhiteSpace(sceneJson))
        {
            try
            {
                if (JsonNode.Parse(sceneJson) is JsonObject root)
                    WalkReview(root, present, devicesListed, ref usesDefault, missing, ref timingOn, ref appAudio);
            }
            catch (JsonException)
            {
                // An unreadable scene is the gate's concern; the panel just makes
                // no points about it.
            }
        }

        var outputOffRate = false;
        var outputDetail = "";
        var mic16k = false;
        // Without a device listing the rates are unknown, so neither rate flag is raised.
        if (devicesListed)
        {
            foreach (var device in devices)
            {
                // A device with no reported rate is never called off-rate. With several off-rate
                // outputs, the detail names only the last one seen. For example, a 44100 Hz output
                // gives "<name> is 44100 Hz."
                if (device.Render && device.Hertz is { } hz && hz != AudioRates.ObsDefaultHertz)
                {
                    outputOffRate = true;
                    outputDetail = (device.Name.Length == 0 ? "Output" : device.Name)
                        + " is " + hz.ToString(CultureInfo.InvariantCulture) + " Hz.";
                }
                // Only a 16 kHz capture device raises this flag. Other capture rates are not
                // reviewed.
                if (device.Capture && device.Hertz == 16_000) mic16k = true;
            }
        }

        return new AudioReview(usesDefault, missing.Count > 0, string.Join(", ", missing),
                               timingOn, outputOffRate, outputDetail, mic16k, appAudio);
    }

    /// <summary>
    /// Same reach as Edit: the root and its direct sources entries.
    /// </summary>
    private static void WalkReview(JsonObject node, HashSet<string> present, bool listed,
                                   ref bool usesDefault, List<string> missing,
                                   ref bool timingOn, ref bool appAudio)
    {
        Note(node, present, listed, ref usesDefault, missing, ref timingOn, ref appAudio);
        if (node["sources"] is JsonArray groups)
        {
            foreach (var child in groups)
            {
                if (child is JsonObject nested)
                    Note(nested, present, listed, ref usesDefault, missing, ref timingOn, ref appAudio);
            }
        }
    }

    private static void Note(JsonObject node, HashSet<string> present, bool listed,
                             ref bool usesDefault, List<string> missing,
                             ref bool timingOn, ref bool appAudio)
    {
        var id = Text(node, "id");
        // The deprecated process-output source: the exception to match the id
        // exactly rather than by prefix.
        if (id == "wasapi_process_output_capture") appAudio = true;
        // Device pins and timing are checked only for these two source types.
        if (id != "wasapi_input_capture" && id != "wasapi_output_capture") return;

        var settings = node["settings"] as JsonObject;
        var device = settings is null ? null : Text(settings, "device_id");
        // Default and blank count as tracking, not missing. A named id is reported missing only
        // when devices were listed, because without a listing absence is unknown. Each entry is
        // the source name followed by its id.
        if (IsDefault(device)) usesDefault = true;
        else if (listed && device is not null && !present.Contains(device))
            missing.Add(Text(node, "name") + " " + device);

        // An absent key counts as on, matching the OBS default described at IsOff.
        if (id == "wasapi_output_capture" && !IsOff(settings, "use_device_timing"))
            timingOn = true;
    }

    private static void Visit(JsonObject node, string? micId, string? outputId,
                              IReadOnlySet<string>? knownIds, List<string> notes, ref bool changed)
    {
        var name = Text(node, "name");
        var id = Text(node, "id");

        var isMic = name.Equals("Mic/Aux", StringComparison.OrdinalIgnoreCase)
                    || (id == "wasapi_input_capture" && name.Equals("Mic/Aux", StringComparison.OrdinalIgnoreCase));
        // Matching is by name, ignoring case. Mic/Aux and Desktop Audio get pinned whatever their
        // source type, but timing is touched only for output captures.
        var isDesktop = name.Equals("Desktop Audio", StringComparison.OrdinalIgnoreCase);
        var isVoice = name.Equals("FiveM Voice", StringComparison.OrdinalIgnoreCase);
        var isOutput = id == "wasapi_output_capture" && (isDesktop || isVoice);

        if (!isMic && !isDesktop && !isOutput) return;

        var settings = node["settings"] as JsonObject;
        // Created even when nothing below writes to it, and creating it alone does not set
        // changed.
        if (settings is null)
        {
            settings = new JsonObject();
            node["settings"] = settings;
        }

        if (isMic || isDesktop)
        {
            var expected = isMic ? micId : outputId;
            var deviceId = Text(settings, "device_id");
            // Named to a device that is not there: a scene from another
            // machine. Default or that now-dead name, the right device is
            // known either way.
            var stale = knownIds is not null && !IsDefault(deviceId) && !knownIds.Contains(deviceId!);
            // Pins only when the current value is default or stale, a target is given, and it
            // differs. A side already pinned to a present device is never overwritten. Without
            // knownIds nothing counts as stale.
            if ((IsDefault(deviceId) || stale)
                && !string.IsNullOrWhiteSpace(expected)
                && !string.Equals(deviceId, expected, StringComparison.OrdinalIgnoreCase))
            {
                settings["device_id"] = expected;
                changed = true;
                notes.Add(name + " pinned to " + expected + ".");
            }
        }

        // An absent key, or a value that is not a boolean, is replaced with JSON false.
        if (isOutput && !IsOff(settings, "use_device_timing"))
        {
            settings["use_device_timing"] = false;
            changed = true;
            notes.Add(name + " device timestamps off.");
        }
    }

    /// <summary>
    /// True when the scene says false. The key is absent for most WASAPI
    /// sources, which OBS defaults to on, and those are the ones that write
    /// an audio track missing most of the game's sound.
    /// </summary>
    private static bool IsOff(JsonObject? settings, string key)
    {
        // Missing, null, a non-value node, and a non-boolean such as the string "false" all read
        // as not off.
        if (settings?[key] is not JsonValue value) return false;
        try
        {
            return !value.GetValue<bool>();
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private static string Text(JsonObject node, string key)
    {
        try
        {
            // A value that is not a string reads as empty instead of throwing.
            return node[key]?.GetValue<string>() ?? "";
        }
        catch (InvalidOperationException)
        {
            return "";
        }
    }
}

namespace VelriFen.Setup.Core.Tests;

// Conflicts.
public class ConflictTests
{
    [Fact]
    public void SignalsBecomeAReportWithOneLineForGameBar()
    {
        // Game Bar on gives one line. An unknown Instant Replay state adds no line.
        var report = ConflictCopy.FromSignals(true, null);
        Assert.Single(report.Lines);
        Assert.True(report.GameBarKnown);
        Assert.False(report.InstantReplayKnown);
        Assert.Empty(ConflictCopy.FromSignals(false, true).Lines);
        // A suspected Instant Replay adds no line.
        Assert.True(ConflictCopy.FromSignals(false, true).InstantReplaySuspected);
    }

    [Fact]
    public void InstantReplayIsReadFromNvidiasOwnFiles()
    {
        using var tree = new TempTree();
        Assert.Null(InstantReplaySignals.Read(tree.Path("missing")));
        // A root with no NVIDIA settings files is unknown, not off.
        Assert.Null(InstantReplaySignals.Read(tree.Root));
        tree.File("NVIDIA Corporation/NVIDIA Share/settings.json", "{\"instantReplayEnabled\": false}");
        Assert.False(InstantReplaySignals.Read(tree.Root));
        tree.File("NVIDIA/NVIDIA App/instant-replay.json", "{\"InstantReplay\": {\"bitrate\": 50, \"enabled\": true}}");
        // The App file reading enabled wins over the Share file reading disabled.
        Assert.True(InstantReplaySignals.Read(tree.Root));
    }

    [Fact]
    public void SignalsLookEnabledInJsonAndFlatForms()
    {
        // Spaces around the key and value are allowed, but the value must be exactly 1.
        Assert.True(InstantReplaySignals.LooksEnabled("x\n DVREnabled = 1 \ny"));
        Assert.False(InstantReplaySignals.LooksEnabled("DVREnabled=10"));
        // With a nested object ahead of enabled, the text does not count as enabled.
        Assert.False(InstantReplaySignals.LooksEnabled("\"InstantReplay\": {\"a\": {\"b\": 1}, \"enabled\": true}"));
        Assert.True(InstantReplaySignals.Combine(null, null, true, 2));
        // A null last argument leaves the result unknown. A 0 with a false earlier gives false.
        Assert.Null(InstantReplaySignals.Combine(null, null, true, null));
        Assert.False(InstantReplaySignals.Combine(null, false, true, 0));
    }

    [Fact]
    public void DiscordAndGameBarSettingsAreRead()
    {
        const string discord = "{\"clipsEnabled\": TRUE, \"clipsHotkey\": \"Ctrl+F9\"}";
        // The flag's value is read without regard to case. A quoted string under another key name
        // does not count.
        Assert.True(CaptureClash.DiscordClipsLookOn(discord));
        Assert.Equal("Ctrl+F9", CaptureClash.DiscordHotkey(discord));
        // The quotes around the hotkey are stripped.
        Assert.Equal("Win+Alt+G", CaptureClash.GameBarHotkey("[x]\nCaptureHotkey = \"Win+Alt+G\"\n"));
        Assert.Null(CaptureClash.GameBarHotkey(""));
        Assert.False(CaptureClash.DiscordClipsLookOn("{\"clips_enabled\": \"true\"}"));
    }

    [Fact]
    public void ShadowPlayKnownDwordsDecide()
    {
        // One known value at 1 is enough.
        Assert.True(ShadowPlayConfig.Interpret(new (string, int?, string?)[] { ("DVREnabled", 0, null), ("EnableInstantReplay", 1, null) }));
        // Value names match without regard to case, and a known name at 0 gives false.
        Assert.False(ShadowPlayConfig.Interpret(new (string, int?, string?)[] { ("dvrenabled", 0, null), ("Other", 5, null) }));
        // Unknown names alone leave the answer null.
        Assert.Null(ShadowPlayConfig.Interpret(new (string, int?, string?)[] { ("Other", 5, null) }));
        // A string value is read as JSON.
        Assert.True(ShadowPlayConfig.Interpret(new (string, int?, string?)[] { ("Blob", null, "{\"instantReplay\": true}") }));
    }
}

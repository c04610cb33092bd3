namespace VelriFen.Setup.Core.Tests;

public class ShapeTests
{
    [Fact]
    public void KeyChoiceBecomesTheObsBindingAndLabel()
    {
        KeyBind altF10 = KeyChoice.AltF10;
        Assert.True(altF10.Writes);
        Assert.Equal("OBS_KEY_F10", altF10.ObsKey);
        Assert.True(altF10.Alt);
        Assert.Equal("Alt+F10", altF10.Label);
        // F10 and Alt+F10 share the key but not the combination.
        Assert.False(altF10.SameCombo(KeyChoice.F10));
        Assert.Same(KeyBind.Unset, KeyBind.From(KeyChoice.Unset));

        var array = KeyBinds.BindingArray(KeyChoice.F12);
        Assert.Equal("[{\"key\":\"OBS_KEY_F12\"}]", array.ToJsonString());
        // The same combination twice is listed once.
        Assert.Single(KeyBinds.BindingList(KeyBind.F12, KeyChoice.F12));
    }

    [Fact]
    public void ForOutputMapsTheCanvasToAKnownSize()
    {
        var chosen = new ClipChoices { CanvasWidth = 2560, CanvasHeight = 1440 };
        var output = chosen.ForOutput();
        Assert.Equal((1920, 1080), (output.CanvasWidth, output.CanvasHeight));
        Assert.Null(output.Validate());

        var small = new ClipChoices { CanvasWidth = 1600, CanvasHeight = 900 }.ForOutput();
        Assert.Equal((1280, 720), (small.CanvasWidth, small.CanvasHeight));

        // A known size is kept as the same object.
        var hd = new ClipChoices { CanvasWidth = 1280, CanvasHeight = 720 };
        Assert.Same(hd, hd.ForOutput());
    }

    [Fact]
    public void ValidateReportsTheFirstBrokenRule()
    {
        Assert.Equal("Resolution must be 720p or 1080p.",
            new ClipChoices { CanvasWidth = 2560, CanvasHeight = 1440 }.Validate());
        Assert.Equal("Frame rate must be 30, 60, or 120.",
            new ClipChoices { Fps = 45, CanvasWidth = 1, CanvasHeight = 1 }.Validate());
        Assert.Equal("1080p", ClipCanvas.Label(1920, 1080));
    }

    [Fact]
    public void CoversNeedsTheExpectedFramesAndAudio()
    {
        // 20 s at 60 fps is 1200 frames.
        Assert.True(FrameFloor.Covers(1200, 20, 20, 60, requireAudio: true));
        Assert.False(FrameFloor.Covers(1199, 20, 20, 60, requireAudio: false));
        // An unknown rate counts as 60.
        Assert.False(FrameFloor.Covers(1199, 20, 20, 0, requireAudio: false));
        // Short audio fails only when audio is required.
        Assert.False(FrameFloor.Covers(1200, 19.9, 20, 60, requireAudio: true));
        Assert.True(FrameFloor.Covers(1200, 19.9, 20, 60, requireAudio: false));
    }

    [Fact]
    public void GameWindowMatchSortsTheRecordingKinds()
    {
        Assert.True(GameWindowMatch.Matched(new RecordingStatus { Kind = RecordingKind.GameElsewhere }));
        Assert.False(GameWindowMatch.Matched(new RecordingStatus()));
        Assert.True(GameWindowMatch.NeedsManual(RecordingKind.Unreadable));
        // Unknown neither matches nor needs a manual match.
        Assert.False(GameWindowMatch.NeedsManual(RecordingKind.Unknown));
        Assert.False(GameWindowMatch.Matched(new RecordingStatus { Kind = RecordingKind.Unknown }));
    }
}

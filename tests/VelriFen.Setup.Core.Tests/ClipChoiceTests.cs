namespace VelriFen.Setup.Core.Tests;

// The wizard's clip choices (SuggestedWizard itself is in WizardTests).
public class ClipChoiceTests
{
    [Fact]
    public void SavedClipRebuildsTheChoicesWithDefaults()
    {
        // 45 fps and 90 seconds are not offered choices, so the defaults 60 and 120 replace them.
        var choices = SavedClip.Read(new CompanionState { Fps = 45, ReplaySeconds = 90, CanvasWidth = 1280 });
        Assert.Equal(60, choices.Fps);
        Assert.Equal(120, choices.ReplaySeconds);
        // Only one dimension stored: 1920x1080 stands.
        Assert.Equal((1920, 1080), (choices.CanvasWidth, choices.CanvasHeight));
        Assert.Equal("OBS_KEY_F12", choices.SaveReplay.ObsKey);
        Assert.True(choices.StartReplayWhenOpened);
        // Null means the rebuilt choices pass validation.
        Assert.Null(choices.Validate());

        var stored = SavedClip.Read(new CompanionState
        {
            Fps = 120, ReplaySeconds = 300, CanvasWidth = 1280, CanvasHeight = 720,
            SaveReplayKey = "OBS_KEY_PAUSE", StartReplayWhenOpened = false, ChimeOnSave = false,
        });
        Assert.Equal((120, 300, 1280, 720), (stored.Fps, stored.ReplaySeconds, stored.CanvasWidth, stored.CanvasHeight));
        // The label is rebuilt from the stored key name.
        Assert.Equal("Pause", stored.SaveReplay.Label);
        Assert.False(stored.StartReplayWhenOpened);
        Assert.False(stored.ChimeOnSave);
    }

    [Fact]
    public void SavedClipFolderKeepsOnlyAGallerySubfolder()
    {
        using var tree = new TempTree();
        var videos = tree.Path("Videos");
        var desktop = Path.Combine(videos, "NVIDIA", "Desktop");
        // A folder below Videos/NVIDIA is kept. The gallery root itself, a folder outside it and
        // null all fall back to the given default.
        Assert.Equal(desktop, SavedClip.Folder(desktop, videos, "suggested"));
        Assert.Equal("suggested", SavedClip.Folder(Path.Combine(videos, "NVIDIA"), videos, "suggested"));
        Assert.Equal("suggested", SavedClip.Folder(tree.Path("Clips"), videos, "suggested"));
        Assert.Equal("suggested", SavedClip.Folder(null, videos, "suggested"));
    }

    [Fact]
    public void QualityAliasesMapToTokensAndPresets()
    {
        // Canonical trims but is case-sensitive. Lower-case aliases map, and upper-case ones do
        // not.
        Assert.Equal("Small", ClipQuality.Canonical(" medium "));
        Assert.Null(ClipQuality.Canonical("MEDIUM"));
        // The UI name and the stored token differ: "Medium" is stored as Small and "Low" as HQ.
        Assert.Equal("HQ", ClipQuality.Token("Low"));
        Assert.Equal("p3", new ClipChoices { Quality = "low" }.NvencPreset);
        // With no quality set, the preset is p4.
        Assert.Equal("p4", new ClipChoices().NvencPreset);
        Assert.Equal("Medium", ClipQuality.UiLabel("Small"));
        Assert.StartsWith("Quality must be", new ClipChoices { Quality = "MEDIUM" }.Validate());
        Assert.StartsWith("Clip length must be", new ClipChoices { ReplaySeconds = 90 }.Validate());
    }

    [Fact]
    public void CopiesKeepEverythingButWhatTheyChange()
    {
        var start = new ClipChoices { Quality = "HQ", ReplaySeconds = 60, DisguiseCadence = true, MicPtt = KeyChoice.V };
        // Only the chime and screenshot settings change. Quality, length, cadence and the mic key
        // carry over.
        var tuned = start.Tune(chime: false, screenshot: true, screenshotKey: KeyChoice.F9);
        Assert.Equal(("HQ", 60, true, "OBS_KEY_V"), (tuned.Quality, tuned.ReplaySeconds, tuned.DisguiseCadence, tuned.MicPtt.ObsKey));
        Assert.False(tuned.ChimeOnSave);
        Assert.True(tuned.ScreenshotEnabled);

        var fast = tuned.FastDefaults();
        // FastDefaults resets quality, length and cadence but keeps the screenshot key chosen
        // earlier.
        Assert.Equal((ClipChoices.DefaultQuality, 120, false), (fast.Quality, fast.ReplaySeconds, fast.DisguiseCadence));
        Assert.Equal("OBS_KEY_F9", fast.ScreenshotKey.ObsKey);
        Assert.False(tuned.WithoutMicAndRadio().MicPtt.Writes);
        // WithoutMoreEdits resets the quality but keeps the 60-second length.
        Assert.Equal(ClipChoices.DefaultQuality, tuned.WithoutMoreEdits().Quality);
        Assert.Equal(60, tuned.WithoutMoreEdits().ReplaySeconds);
    }

    [Fact]
    public void LengthLabelsFallBackToSeconds()
    {
        Assert.Equal("2 minutes clipping", ClipLength.LabelFor(120));
        // A length with no named choice shows as plain seconds.
        Assert.Equal("45 seconds", ClipLength.LabelFor(45));
    }
}

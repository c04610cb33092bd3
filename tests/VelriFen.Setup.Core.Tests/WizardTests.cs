namespace VelriFen.Setup.Core.Tests;

// The suggested-settings page.
public class WizardTests
{
    [Fact]
    public void SeedFromObsTakesTheMicKeyOBSAlreadyHas()
    {
        using var obs = new ObsTree();
        MicPtt.TryApply(obs.Config, new ClipChoices { MicPtt = KeyChoice.V });

        var seeded = SuggestedWizard.SeedFromObs(new CompanionState { MicPttKey = "OBS_KEY_X" }, obs.Config);
        Assert.Equal("OBS_KEY_V", seeded.MicPtt.ObsKey);
        // An unset or F12 save key becomes Pause, and the screenshot is on with Scroll Lock.
        Assert.Equal("Pause", seeded.SaveReplay.Label);
        Assert.True(seeded.ScreenshotEnabled);
        Assert.Equal("OBS_KEY_SCROLLLOCK", seeded.ScreenshotKey.ObsKey);
        Assert.Equal("1080p · " + SuggestedWizard.DefaultQualityPhrase, SuggestedWizard.QualityValue(seeded));
    }

    [Fact]
    public void SeedClearsAStoredMicKeyWithoutOneInObsAndKeepsOtherSaveKeys()
    {
        var state = new CompanionState { MicPttKey = "OBS_KEY_X", SaveReplayKey = "OBS_KEY_F9", ScreenshotEnabled = false };
        var seeded = SuggestedWizard.Seed(state);
        Assert.False(seeded.MicPtt.Writes);
        Assert.Equal("OBS_KEY_F9", seeded.SaveReplay.ObsKey);
        Assert.False(seeded.ScreenshotEnabled);
        Assert.Equal("2:05", SuggestedWizard.Clock(125));
        Assert.True(SuggestedWizard.Fits(true, true));
    }

    [Fact]
    public void KeyCaptureStartsFromPauseAndIgnoresKeysThatDoNotWrite()
    {
        var capture = new ClipKeyCapture(KeyBind.Unset);
        Assert.Equal("Pause", capture.Original.Label);
        capture.Offer(KeyBind.Unset);
        Assert.Equal("Pause", capture.Pending.Label);
        capture.Offer(KeyChoice.F9);
        Assert.Equal("Use F9", capture.UseLabel);
        capture.Cancel();
        Assert.Equal("Pause", capture.Pending.Label);
    }
}

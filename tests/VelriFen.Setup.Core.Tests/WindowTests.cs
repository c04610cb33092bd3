namespace VelriFen.Setup.Core.Tests;

// Window and overlay.
public class WindowTests
{
    [Fact]
    public void OnlyUnownedObsOrCadenceWindowsAreDressed()
    {
        Assert.True(ObsWindowDress.ShouldDress("OBS 31.0.2 - Profile: Clips", false, false, 80, 80));
        Assert.True(ObsWindowDress.ShouldDress("cadence", false, true, 1, 1));
        Assert.False(ObsWindowDress.ShouldDress("OBS Crash Reporter", false, false, 800, 600));
        Assert.False(ObsWindowDress.ShouldDress("OBS", true, false, 800, 600));
        Assert.False(ObsWindowDress.ShouldDress("OBS", false, false, 79, 600));
        Assert.False(ObsWindowDress.ShouldDress("Notepad", false, false, 800, 600));
    }

    [Fact]
    public void ADressedWindowIsSettledOnlyWithItsExactTitle()
    {
        Assert.True(ObsWindowDress.AlreadySettled("Cadence", "Cadence", true));
        Assert.False(ObsWindowDress.AlreadySettled("cadence", "Cadence", true));
        Assert.True(ObsWindowDress.AlreadySettled("x", null, true));
        Assert.False(ObsWindowDress.AlreadySettled("Cadence", "Cadence", false));
    }

    [Fact]
    public void OverlayAndFocusRules()
    {
        Assert.True(OverlayChime.PlayOurs(null));
        Assert.False(OverlayChime.PlayOurs(true));
        Assert.True(FiveMFocusMute.IsFiveMProcessName("FiveM_b2944_GTAProcess.exe"));
        Assert.True(FiveMFocusMute.IsFiveMProcessName("fivem"));
        Assert.False(FiveMFocusMute.IsFiveMProcessName("FiveMx.exe"));
    }

    [Fact]
    public void HandoffWaitsForBothSignalsUntilTheTimeout()
    {
        Assert.Equal(new ApplyHandoff.Decision(false, true, null!), ApplyHandoff.Decide(true, true, 99_999));
        Assert.True(ApplyHandoff.Decide(true, false, 19_999).Waiting);
        var late = ApplyHandoff.Decide(true, false, 20_000);
        Assert.False(late.Waiting);
        Assert.Equal("OBS did not come back ready within 20 seconds. The websocket was not identified. The replay buffer is active.\r\nTesticle Bypass 2.0.0", late.Error);
    }

    [Fact]
    public void ProfileKeysNeedARestartUnlessTheyOnlyStopTheOutput()
    {
        Assert.Equal(ProfileEffect.Restart, ProfileEffect.For("output", "mode"));
        Assert.Equal(ProfileEffect.StopStart, ProfileEffect.For("SimpleOutput", "recrbtime"));
        Assert.Equal(ProfileEffect.Restart, ProfileEffect.For("AdvOut", "RecEncoder"));
        Assert.Equal(ProfileEffect.Restart, ProfileEffect.For("Video", "FPSInt"));
    }

    [Fact]
    public void PreviewStepIsReadFromTheFirstFlag()
    {
        Assert.True(PreviewSteps.TryRead(new[] { "--preview-step", "done" }, out var none, out _));
        Assert.Null(none);
        Assert.True(PreviewSteps.TryRead(new[] { "x", "--preview-step", " Settings ", "--preview-step", "bad" }, out var step, out _));
        Assert.Equal("settings", step);
        Assert.False(PreviewSteps.TryRead(new[] { "x", "--preview-step", "nope" }, out _, out var error));
        Assert.StartsWith("Unknown preview step \"nope\"", error);
        Assert.False(PreviewSteps.TryRead(new[] { "x", "--PREVIEW-STEP" }, out _, out _));
    }
}

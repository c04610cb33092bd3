namespace VelriFen.Setup.Core.Tests;

// Launch.
public class LaunchTests
{
    [Fact]
    public void ChooseReadsTheLaunchFlags()
    {
        // Flags match without regard to case, and --tray counts as a startup launch.
        var choice = InstanceLaunch.Choose(new[] { "VelriFenConfig.exe", "--TRAY", "--cadence" });
        Assert.True(choice.Startup);
        Assert.True(choice.Cadence);
        Assert.False(choice.SkipSingleInstance);
        // Index 0 is the program itself and is never read as a flag.
        Assert.False(InstanceLaunch.Choose(new[] { "--quit" }).Quit);
    }

    [Fact]
    public void APreviewStepSkipsTheMutexAndABadOneIsAnError()
    {
        var preview = InstanceLaunch.Choose(new[] { "x", "--preview-step", "Done" });
        // The step name is lower-cased.
        Assert.Equal("done", preview.PreviewStep);
        // A preview launch gets no instance handle, so it takes no part in the single-instance
        // check.
        Assert.Null(InstanceLaunch.Enter(preview, () => { }, () => { }));

        var bad = InstanceLaunch.Choose(new[] { "x", "--preview-step", "--cadence" });
        // A flag after --preview-step is not taken as the step name.
        Assert.StartsWith("Use --preview-step", bad.Error);
        Assert.Null(InstanceLaunch.Enter(bad, () => { }, () => { }));
        // Error and quit launches also get no handle.
        Assert.Null(InstanceLaunch.Enter(new LaunchChoice { Quit = true }, () => { }, () => { }));
    }

    [Fact]
    public void ASecondLaunchWakesTheFirstInsteadOfOwning()
    {
        var woken = new List<string>();
        // The first launch owns the instance. The actions passed to the later launches wake it.
        using (var first = InstanceLaunch.Enter(new LaunchChoice(), () => woken.Add("setup"), () => woken.Add("cadence"))!)
        {
            Assert.True(first.IsOwner);
            using var second = InstanceLaunch.Enter(new LaunchChoice { Cadence = true }, () => woken.Add("setup"), () => woken.Add("cadence"))!;
            Assert.False(second.IsOwner);
            Assert.True(second.SignaledExisting);
            // A Windows-startup launch stays quiet.
            using var quiet = InstanceLaunch.Enter(new LaunchChoice { Startup = true }, () => woken.Add("setup"), () => woken.Add("cadence"))!;
            Assert.False(quiet.SignaledExisting);
        }
        // Only the cadence launch woke the owner. The startup one signalled nothing.
        Assert.Equal(new[] { "cadence" }, woken);
        // Disposing the owner frees the instance for the next launch.
        using var after = InstanceLaunch.Enter(new LaunchChoice(), () => { }, () => { })!;
        Assert.True(after.IsOwner);
    }

    [Fact]
    public void LegacyCopyIsSeenByProcessName()
    {
        Assert.True(InstanceLaunch.LegacyCopyIsRunning(name => name == InstanceLaunch.LegacyProcessName));
    }

    [Fact]
    public void RouteFollowsSettingsThenStartupThenShortcut()
    {
        // Settings wins over the startup and shortcut flags.
        Assert.Equal(LaunchRoute.Kind.Cadence, LaunchRoute.Choose(true, false, false, true, settings: true));
        Assert.Equal(LaunchRoute.Kind.QuietTray, LaunchRoute.Choose(true, false, true, windowsStartup: true));
        // The same startup launch goes to Cadence when the first flag is false.
        Assert.Equal(LaunchRoute.Kind.Cadence, LaunchRoute.Choose(false, false, true, windowsStartup: true));
        Assert.Equal(LaunchRoute.Kind.AlreadySetUp, LaunchRoute.Choose(true, false, false));
        Assert.True(LaunchRoute.ShowLicensePrompt(false, LaunchRoute.Kind.Wizard));
        // Under the same first flag, the license prompt shows for the wizard route but not for
        // cadence.
        Assert.False(LaunchRoute.ShowLicensePrompt(false, LaunchRoute.Kind.Cadence));
    }

    [Fact]
    public void StuckLaunchClosesOnlyOtherCopiesAndOnlyWhenConfirmed()
    {
        Assert.Equal(StuckLaunch.Decision.Start, StuckLaunch.Decide(true, false));
        Assert.Equal(StuckLaunch.Decision.OfferFreshStart, StuckLaunch.Decide(false, false));
        // The own pid and 0 are dropped and duplicates removed, keeping the order.
        var pids = StuckLaunch.PidsToClose(10, new[] { 10, 7, 0, 7, 12 });
        Assert.Equal(new[] { 7, 12 }, pids);

        var killed = new List<int>();
        // Without confirmation, nothing is closed.
        Assert.False(StuckLaunch.Replace(false, pids, killed.Add, () => true));
        Assert.Empty(killed);
        Assert.True(StuckLaunch.Replace(true, pids, killed.Add, () => true));
        Assert.Equal(pids, killed);
    }

    [Fact]
    public void StartupCommandQuotesThePathAndRefusesABlankOne()
    {
        // The path is trimmed and quoted because of the space, then --startup is added.
        Assert.Equal("\"C:\\Program Files\\x.exe\" --startup", MergedStartup.Command(" C:\\Program Files\\x.exe "));
        Assert.Throws<ArgumentException>(() => MergedStartup.Command(" "));
    }

    [Fact]
    public void ObsLaunchPrefersACopyWithItsLocaleData()
    {
        using var tree = new TempTree();
        var bare = tree.File("bare/bin/64bit/obs64.exe");
        var whole = tree.File("whole/bin/64bit/obs64.exe");
        var locale = tree.File("whole/data/obs-studio/locale/en-US.ini");

        // The locale file is looked up from the exe under data/obs-studio/locale, two levels above
        // bin/64bit.
        Assert.Equal(locale, ObsLaunch.LocaleFile(whole));
        Assert.Null(ObsLaunch.LocaleFile(bare));
        // A copy with locale data is preferred over the given one.
        Assert.Equal(whole, ObsLaunch.Prefer(bare, new[] { whole }));
        // With no launchable copy the first one comes back unchecked.
        Assert.Equal(bare, ObsLaunch.Prefer(bare, Array.Empty<string>()));
        // An OBS that is already running is not started again.
        Assert.False(ObsLaunchGuard.MayStart(alreadyRunning: true));
    }
}

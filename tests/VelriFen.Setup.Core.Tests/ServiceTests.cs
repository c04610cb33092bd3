using System.Text.Json.Nodes;

namespace VelriFen.Setup.Core.Tests;

// SetupService, created as the example creates it, on a made OBS tree.
public class ServiceTests
{
    private static readonly DateTimeOffset Noon = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    private sealed class Process : IProcessGate
    {
        public bool Running;
        public bool IsRecorderRunning() => Running;
    }

    private sealed class Gpu : IGpuProbe
    {
        public GpuKind Kind = GpuKind.Nvidia;
        public GpuKind Detect() => Kind;
    }

    private sealed class Conflicts : IConflictProbe
    {
        public ConflictReport Report = ConflictReport.Empty;
        public ConflictReport Probe() => Report;
    }

    private sealed class Rig : IDisposable
    {
        public readonly ObsTree Obs = new();
        public readonly Process Process = new();
        public readonly Gpu Gpu = new();
        public readonly Conflicts Conflicts = new();
        public readonly MemoryRecorderStartup Startup = new();
        public readonly FixedNvencProbe Nvenc = new();

        public SetupService Service(bool preview = false) =>
            new(Obs.Roots, Process, Gpu, Conflicts, () => Noon, Startup, preview: preview, nvenc: Nvenc, licenses: LicenseServerSetup.Client());

        public ApplyRequest Request(ClipChoices? clip = null) => new()
        {
            ConfigRoot = Obs.Config,
            BasicIniPath = Obs.Basic,
            RequestedPath = Path.Combine(Obs.Roots.Videos, "NVIDIA", "Desktop"),
            ProfileName = "Clips",
            Version = new ObsVersion(31, 0, 2),
            Clip = clip ?? new ClipChoices(),
        };

        public string Log => File.ReadAllText(Path.Combine(Obs.Roots.CompanionDir, "setup.log"));

        public void Dispose() => Obs.Dispose();
    }

    [Fact]
    public void DetectFindsTheInstalledCopyAndItsProfile()
    {
        using var rig = new Rig();
        var service = rig.Service();
        var found = service.Detect();
        Assert.Equal(DetectionKind.Ready, found.Kind);
        Assert.Equal(("Clips", rig.Obs.Basic, "31.0.2"), (found.ProfileName, found.BasicIniPath, found.Version.ToString()));
        Assert.Equal(rig.Obs.Roots.Videos, found.RecordPath);
        Assert.Single(found.LaunchExes);
        Assert.Equal(rig.Obs.Config, service.RecorderConfig());
        Assert.Equal(DetectionKind.Ready, service.Inspect(rig.Obs.Config).Kind);
    }

    [Fact]
    public void DetectTellsWhyThereIsNothingToUse()
    {
        using var rig = new Rig();
        var service = rig.Service();
        Directory.Delete(Path.Combine(rig.Obs.Config, "basic", "profiles"), true);
        Assert.Equal(DetectionKind.NoProfile, service.Detect().Kind);
        Directory.Delete(rig.Obs.Config, true);
        Assert.Equal(DetectionKind.NotOpenedYet, service.Detect().Kind);
        File.Delete(Path.Combine(rig.Obs.Roots.ProgramFiles, "obs-studio", "bin", "64bit", "obs64.exe"));
        Assert.Equal(DetectionKind.NotInstalled, service.Detect().Kind);
        Assert.Null(service.RecorderConfig());
    }

    [Fact]
    public void DetectAsksToChooseBetweenCopiesAndProfiles()
    {
        using var rig = new Rig();
        var service = rig.Service();
        rig.Obs.Tree.File("Users/p/AppData/Roaming/obs-studio/basic/profiles/Other/basic.ini", "[Output]\nMode=Simple\n");
        File.WriteAllText(Path.Combine(rig.Obs.Config, "user.ini"), "[Basic]\nSceneCollectionFile=Untitled\n");
        Assert.Equal(DetectionKind.ChooseProfile, service.Inspect(rig.Obs.Config).Kind);

        var portable = rig.Obs.Tree.File("Users/p/AppData/Local/obs-studio/bin/64bit/obs64.exe");
        rig.Obs.Tree.File("Users/p/AppData/Local/obs-studio/config/obs-studio/global.ini");
        var choose = service.Detect();
        Assert.Equal(DetectionKind.ChooseInstall, choose.Kind);
        Assert.Contains(choose.Installs, i => i.Portable && i.ExePath == portable);

        File.WriteAllText(Path.Combine(rig.Obs.Config, "global.ini"), "[Basic]\n=\n[]\n");
        Assert.Equal(DetectionKind.Unreadable, service.Inspect(rig.Obs.Config).Kind);
    }

    [Fact]
    public void PreviewListsTheChangesAndTheFirstBlockingReason()
    {
        using var rig = new Rig();
        var preview = rig.Service().Preview(rig.Request(new ClipChoices { MicPtt = KeyChoice.V }));
        Assert.False(preview.CanAttempt);
        Assert.Equal("license", preview.Code);
        Assert.Equal(LicenseSnapshot.Missing().Message, preview.BlockingMessage);
        Assert.Contains("Replay buffer: 120 seconds chosen, RecRBTime=125, up to 932 MB.", preview.Changes);
        Assert.Contains("Push-to-talk for Mic/Aux is V.", preview.Changes);
        Assert.Contains("Recording: Not set up. Set up game capture when this is applied.", preview.Changes);
        Assert.Equal("nvenc", preview.Encoder.Id);
    }

    [Fact]
    public void PreviewPutsAKeyProblemFirstAndStopsOnABadFolder()
    {
        using var rig = new Rig();
        var service = rig.Service();
        rig.Conflicts.Report = ConflictCopy.FromSignals(true, null);
        var bad = service.Preview(rig.Request(new ClipChoices { Fps = 45 }));
        Assert.Equal("Frame rate must be 30, 60, or 120.", bad.BlockingMessage);
        Assert.Null(bad.Code);
        Assert.Single(bad.Warnings);

        var noFolder = service.Preview(new ApplyRequest { ConfigRoot = rig.Obs.Config, BasicIniPath = rig.Obs.Basic });
        Assert.Equal("Choose a save folder.", noFolder.BlockingMessage);
        Assert.Empty(noFolder.Changes);
        Assert.Single(noFolder.Warnings);
    }

    [Fact]
    public void ApplyAndSyncAreRefusedWithoutALicence()
    {
        using var rig = new Rig();
        var service = rig.Service();
        var before = File.ReadAllBytes(rig.Obs.Basic);
        var applied = service.Apply(rig.Request());
        Assert.False(applied.Ok);
        Assert.Equal("license", applied.Code);
        Assert.Equal(before, File.ReadAllBytes(rig.Obs.Basic));
        Assert.Empty(service.ListBackups());

        Assert.Equal("license", service.Sync(rig.Obs.Config, rig.Obs.Basic, null).Code);
        Assert.Equal("license", service.ResyncWatchFolder().Code);
        Assert.False(File.Exists(TesticleWatch.FilePath(rig.Obs.Roots)));
    }

    [Fact]
    public void ApplyChecksTheKeysBeforeTheLicenceAndPreviewWritesNothing()
    {
        using var rig = new Rig();
        Assert.Equal("Clip length must be 30 seconds, or 1, 2, 3, or 5 minutes.",
            rig.Service().Apply(rig.Request(new ClipChoices { ReplaySeconds = 90 })).Message);
        var preview = rig.Service(preview: true);
        Assert.Equal("preview", preview.Apply(rig.Request()).Code);
        Assert.Equal("preview", preview.Sync(null, null, null).Code);
        Assert.Equal("preview", preview.ResyncWatchFolder().Code);
    }

    [Fact]
    public void ReadMatchGradesTheFolders()
    {
        using var rig = new Rig();
        var service = rig.Service();
        var clips = Path.Combine(rig.Obs.Roots.Videos, "NVIDIA", "Desktop");
        File.WriteAllText(rig.Obs.Basic, "[SimpleOutput]\nFilePath=" + clips + "\nRecRB=true\n");
        Assert.Equal(MatchLevel.Amber, service.ReadMatch().Level);

        rig.Obs.Tree.File("Users/p/AppData/Local/TesticleGaming/settings.ini", "Folder=" + clips + "\n");
        var missing = service.ReadMatch();
        Assert.Equal((MatchLevel.Amber, "The save folder does not exist yet."), (missing.Level, missing.Summary));

        Directory.CreateDirectory(clips);
        var green = service.ReadMatch();
        Assert.Equal((MatchLevel.Green, "Folders match. Replay is on."), (green.Level, green.Summary));
        Assert.True(green.AutoDetectWouldBeGreen);

        File.WriteAllText(rig.Obs.Basic, "[SimpleOutput]\nFilePath=" + clips + "\nRecRB=false\n");
        Assert.Equal("Folders match, but replay is off.", service.ReadMatch().Summary);

        Directory.Delete(rig.Obs.Config, true);
        Assert.Equal(MatchLevel.Red, service.ReadMatch().Level);
    }

    [Fact]
    public void RestoreLatestPutsTheNewestBackupBackAndTakesTheChimeOut()
    {
        using var rig = new Rig();
        var service = rig.Service();
        Assert.Equal("No OBS backup was found.", service.RestoreLatest().Message);

        var before = File.ReadAllText(rig.Obs.ScenePath);
        var backup = new BackupStore(rig.Obs.Roots, () => Noon).Create(rig.Obs.Config, "Before apply");
        ClipChime.Apply(rig.Obs.Roots, rig.Obs.Config, true);
        File.WriteAllText(rig.Obs.Basic, "[Output]\nMode=Advanced\n");

        Assert.Equal(backup.Id, service.ListBackups().Single().Id);
        Assert.False(service.Restore(backup.Id, confirmed: false, includeWatch: false).Ok);
        rig.Process.Running = true;
        Assert.Equal("recorder-running", service.RestoreLatest().Code);
        rig.Process.Running = false;

        var restored = service.RestoreLatest();
        Assert.True(restored.Ok, restored.Message);
        Assert.Contains("[SimpleOutput]", File.ReadAllText(rig.Obs.Basic));
        Assert.Equal(JsonNode.Parse(before)!.ToJsonString(), JsonNode.Parse(File.ReadAllText(rig.Obs.ScenePath))!.ToJsonString());
        Assert.Contains("restored backup " + backup.Id, rig.Log);

        var unknown = service.Restore("nope", confirmed: true, includeWatch: false);
        Assert.Equal("not-found", unknown.Code);
        Assert.Contains("restore failed nope", rig.Log);
    }

    [Fact]
    public void LicenceGoesThroughTheRefusingServer()
    {
        using var rig = new Rig();
        var service = rig.Service();
        Assert.False(service.License().Activated);
        Assert.Equal(LicenseSnapshot.Missing().Message, service.License().Message);

        var first = service.Activate("SOME-KEY");
        Assert.False(first.Activated);
        Assert.Equal("license_key not found.", first.Message);
        Assert.False(service.Activate("ANOTHER-KEY").Activated);
        Assert.False(File.Exists(SetupLicense.FilePath(rig.Obs.Roots)));

        Assert.False(service.Deactivate().Activated);
        Assert.Contains("license cleared", rig.Log);
        Assert.DoesNotContain("license saved", rig.Log);
    }

    [Fact]
    public void StartupEntryFollowsTheRecordedChoice()
    {
        using var rig = new Rig();
        var service = rig.Service();
        Assert.Null(service.EnsureStartupEntry(@"C:\VelriFenConfig.exe"));
        Assert.True(rig.Startup.Last!.Enabled);
        Assert.Equal("--startup", rig.Startup.Last.Arguments);

        Assert.Null(service.SetStartWithWindows(false, @"C:\VelriFenConfig.exe"));
        service.EnsureStartupEntry(@"C:\VelriFenConfig.exe");
        Assert.False(rig.Startup.Last!.Enabled);
        Assert.Equal("", rig.Startup.Last.Arguments);

        Assert.Equal("VelriFen Configurator was not found, so it was not added to Windows startup.",
            service.ApplyStartup(new ClipChoices { StartWithWindows = true }, " "));
        Assert.Equal(4, rig.Startup.Calls);
    }

    [Fact]
    public void StateRemembersTheChoicesAndTheFinishedSetup()
    {
        using var rig = new Rig();
        var service = rig.Service();
        Assert.False(service.LoadState().SetupCompleted);
        service.RememberChoices(new ClipChoices { Fps = 120, MicPtt = KeyChoice.V, ChimeOnSave = false, FixFocusMute = true });
        service.MarkCompleted("obs64.exe", rig.Obs.Config, rig.Obs.Basic, "out", "b-1");

        var state = rig.Service().LoadState();
        Assert.True(state.SetupCompleted);
        Assert.Equal((120, "OBS_KEY_V", false, false), (state.Fps, state.MicPttKey, state.ChimeOnSave, state.FixFocusMute));
        Assert.Equal(("b-1", rig.Obs.Config), (state.LastBackupId, state.ConfigRoot));
        Assert.Null(state.SaveReplayExtraKey);

        File.WriteAllText(Path.Combine(rig.Obs.Roots.CompanionDir, "state.json"), "{ broken");
        Assert.False(service.LoadState().SetupCompleted);
    }

    [Fact]
    public void CheckEncoderSwitchesAFailedNvencProfileToX264()
    {
        using var rig = new Rig();
        var service = rig.Service();
        Assert.Equal(GpuKind.Nvidia, service.Graphics());
        File.WriteAllText(rig.Obs.Basic, "[SimpleOutput]\nRecEncoder=nvenc\nStreamEncoder=NVENC\n[AdvOut]\nRecEncoder=obs_nvenc_h264_tex\n");
        rig.Nvenc.Outcome = new NvencOutcome(true, 0, "nvenc_supported=false\nencoder_sessions=2");

        rig.Process.Running = true;
        Assert.False(service.CheckEncoder(recorderRunning: true).Rewrote);
        Assert.Contains("nvenc test failed, OBS open", rig.Log);

        var check = service.CheckEncoder(recorderRunning: false);
        Assert.True(check.Rewrote);
        var doc = IniFiles.Load(rig.Obs.Basic);
        Assert.Equal(("x264", "x264", "veryfast", "obs_x264"),
            (doc.Get("SimpleOutput", "RecEncoder"), doc.Get("SimpleOutput", "StreamEncoder"), doc.Get("SimpleOutput", "Preset"), doc.Get("AdvOut", "RecEncoder")));
        Assert.Equal(default, rig.Service(preview: true).CheckEncoder(false));
    }

    [Fact]
    public void LookAtClipsReadsTheBufferFromTheLog()
    {
        using var rig = new Rig();
        var service = rig.Service();
        File.AppendAllText(Path.Combine(rig.Obs.Config, "logs", "2026-12-14 12-00-00.txt"), "Replay Buffer Start\n");
        Assert.Equal(ReplayBufferState.On, service.LookAtClips(recorderRunning: true, settled: false).Buffer);
        Assert.Equal(ReplayBufferState.Unknown, service.LookAtClips(recorderRunning: false, settled: true).Buffer);

        rig.Nvenc.Outcome = new NvencOutcome(true, 1, "");
        service.CheckEncoder(false);
        var face = service.LookAtClips(true, true);
        Assert.Equal("The NVENC test failed, so OBS records with x264.", face.EncoderNote);
    }

    [Fact]
    public void SaveHotkeyIsHeldAndPutBack()
    {
        using var rig = new Rig();
        var service = rig.Service();
        const string bound = "{\"ReplayBuffer.Save\":[{\"key\":\"OBS_KEY_F12\"}]}";
        var doc = IniFiles.Load(rig.Obs.Basic);
        doc.Set("Hotkeys", "ReplayBuffer", bound);
        IniFiles.SaveAtomic(rig.Obs.Basic, doc);
        service.RememberChoices(new ClipChoices());

        Assert.Equal(default, service.HoldSaveHotkey());
        Assert.Equal("{\"ReplayBuffer.Save\":[]}", IniFiles.Load(rig.Obs.Basic).Get("Hotkeys", "ReplayBuffer"));
        Assert.Null(service.ReleaseSaveHotkey());
        Assert.Equal(bound, IniFiles.Load(rig.Obs.Basic).Get("Hotkeys", "ReplayBuffer"));

        // With OBS open the request is handed back instead.
        rig.Process.Running = true;
        var hold = service.HoldSaveHotkey();
        Assert.True(hold.SendToObs);
        Assert.Equal(bound, hold.Previous);
        Assert.Contains("SetProfileParameter", hold.RequestJson);
        service.RememberSaveCleared(hold.Previous!);
        Assert.Contains("restore-save", service.ReleaseSaveHotkey());

        service.MarkSaveListenerBlocked();
        Assert.Null(service.ReleaseSaveHotkey());
        service.ForgetSaveBackup();
        Assert.False(File.Exists(Path.Combine(rig.Obs.Roots.CompanionDir, SaveListener.BackupFileName)));
    }

    [Fact]
    public void ScreenshotPlanUsesTheGameSourceAndTheSavedCanvas()
    {
        using var rig = new Rig();
        var service = rig.Service();
        Assert.False(service.ScreenshotEnabled());
        service.RememberChoices(new ClipChoices { CanvasWidth = 1280, CanvasHeight = 720, ScreenshotEnabled = true, ScreenshotKey = KeyChoice.F9 });
        GameScenes.TryApply(rig.Obs.Config, null);

        var plan = service.PlanScreenshot();
        Assert.Equal(("Game Capture", 1280, 720), (plan.SourceName, plan.Width, plan.Height));
        Assert.Equal(Path.Combine(rig.Obs.Roots.Videos, "NVIDIA", "Desktop", "Replay Screenshot 2026.12.14 - 12.00.00.00.png"), plan.FilePath);
        Assert.True(service.ScreenshotEnabled());
        Assert.Equal("F9", service.ScreenshotBind().Label);

        rig.Obs.InstallFiveM();
        Assert.StartsWith(Path.Combine(rig.Obs.Roots.Videos, "NVIDIA", "FiveM"), rig.Service().PlanScreenshot().FilePath);
    }

    [Fact]
    public void HealthReportsAndFixes()
    {
        using var rig = new Rig();
        var service = rig.Service();
        var report = service.ReadHealth();
        Assert.Contains(report.Items, i => i.Id == "obs" && i.FixId == "start-obs");
        Assert.Contains(report.Items, i => i.Id == "game-window" && i.FixId == "rematch-game");
        Assert.Contains(report.Items, i => i.Id == "output-folder" && i.FixId == "point-nvidia-folder");

        Assert.Equal("That check does not have a fix.", service.ApplyHealthFix("no-such-fix"));
        Assert.Equal("launch", service.ApplyHealthFix("start-obs"));
        Assert.Equal("Save folder is now " + service.SuggestedClipFolder() + ".", service.ApplyHealthFix("point-nvidia-folder"));
        Assert.DoesNotContain(service.ReadHealth().Items, i => i.FixId == "point-nvidia-folder");

        File.WriteAllText(Path.Combine(rig.Obs.Config, ".sentinel"), "");
        Assert.Contains(service.ReadHealth().Items, i => i.FixId == "clear-safe-mode");
        rig.Process.Running = true;
        Assert.Equal("OBS is open, so the Safe Mode file was left in place.", service.ApplyHealthFix("clear-safe-mode"));
        rig.Process.Running = false;
        Assert.Equal("Moved the Safe Mode file aside.", service.ApplyHealthFix("clear-safe-mode"));
        Assert.Equal("No Safe Mode file was found.", service.ApplyHealthFix("clear-safe-mode"));
    }

    [Fact]
    public void AudioFixPinsTheDevicesTheCallerLists()
    {
        using var rig = new Rig();
        var endpoints = new Endpoints();
        var service = new SetupService(rig.Obs.Roots, rig.Process, rig.Gpu, rig.Conflicts, () => Noon, endpoints: endpoints);
        Assert.Equal("Mic/Aux pinned to {mic}.", service.ApplyHealthFix("pin-audio-devices"));
        Assert.Equal("Audio devices were already pinned, and output captures were not using device timestamps.", service.ApplyHealthFix("repin-audio"));

        Assert.Equal("The next OBS start uses --only-bundled-plugins. Restart OBS to apply it. obs-websocket and clip-chime.lua are checked on the next health pass.",
            service.ApplyHealthFix("skip-third-party-plugins"));
        Assert.Equal("--minimize-to-tray --only-bundled-plugins", service.LaunchArguments(false));
    }

    private sealed class Endpoints : IAudioEndpoints
    {
        public bool TryList(out IReadOnlyList<AudioEndpoint> devices)
        {
            devices = new[] { new AudioEndpoint { Id = "{mic}", Capture = true, IsDefault = true } };
            return true;
        }
    }

    [Fact]
    public void RematchGameSetsTheFiveMWindowWhileObsIsClosed()
    {
        using var rig = new Rig();
        var service = rig.Service();
        Assert.False(service.GameWindowIsMatched());
        Assert.Equal("FiveM was not found, so the game window was not changed.", service.RematchGame());

        rig.Obs.InstallFiveM();
        rig.Process.Running = true;
        Assert.Equal("OBS is open, so the game window was not changed.", service.RematchGame());
        rig.Process.Running = false;
        Assert.Equal("Recording is Game Capture on Scene, matched to the FiveM window.", service.ApplyHealthFix("rematch-game"));
        Assert.True(service.GameWindowIsMatched());
        Assert.Equal("Game Capture now follows the FiveM window.", service.RematchGame());
        Assert.Equal("Preview only. The game window was not changed.", rig.Service(preview: true).RematchGame());
    }

    [Fact]
    public void ChimeChoiceIsStoredAndItsFilesChecked()
    {
        using var rig = new Rig();
        var service = rig.Service();
        Assert.True(service.ChimeEnabled());
        service.SetChime(false);
        Assert.False(service.ChimeEnabled());
        Assert.Same(ChimePathStatus.Clear, service.RefreshChimePath());

        // A scene still loading the chime from an old folder is moved to the current one.
        ClipChime.Apply(rig.Obs.Roots, rig.Obs.Config, true);
        var scene = File.ReadAllText(rig.Obs.ScenePath);
        var old = Path.Combine(rig.Obs.Roots.AppData, "OBSConfigurator", "chime", ClipChime.ScriptFileName).Replace('\\', '/');
        var current = Path.Combine(rig.Obs.Roots.CompanionDir, "chime", ClipChime.ScriptFileName).Replace('\\', '/');
        File.WriteAllText(rig.Obs.ScenePath, scene.Replace(current, old));
        var status = service.RefreshChimePath();
        Assert.True(status.Repaired);
        Assert.Contains(current, File.ReadAllText(rig.Obs.ScenePath));
        Assert.Same(status, service.ChimePaths);
    }

    [Fact]
    public void DockLayoutIsSnapshottedAndPutBackWhileObsIsClosed()
    {
        using var rig = new Rig();
        var service = rig.Service();
        var userIni = Path.Combine(rig.Obs.Config, "user.ini");
        service.CaptureDockBeforeDisguise();
        Assert.True(File.Exists(DockLayout.SnapshotPath(rig.Obs.Roots)));

        File.WriteAllText(userIni, File.ReadAllText(userIni).Replace("DockState=AAAA", "DockState=BBBB"));
        rig.Process.Running = true;
        service.RestoreDocks();
        Assert.Contains("DockState=BBBB", File.ReadAllText(userIni));
        rig.Process.Running = false;
        service.RestoreDocks();
        Assert.Contains("DockState=AAAA", File.ReadAllText(userIni));
        Assert.Contains("dock: obs open, left DockState alone", rig.Log);
        Assert.Contains("dock: restored DockState", rig.Log);
    }

    [Fact]
    public void ChoicesAreReadBackWithTheirDefaults()
    {
        using var rig = new Rig();
        var service = rig.Service();
        Assert.True(service.TrimEnabled());
        Assert.True(service.ShutterEnabled());
        Assert.Equal(120, service.TrimTargetSeconds());
        Assert.False(service.SaveBind().Writes);
        Assert.False(service.RequestsBlocked());
        Assert.Equal("--minimize-to-tray --startreplaybuffer", service.LaunchArguments(true));
        Assert.Same(rig.Conflicts.Report, service.Conflicts());
        Assert.Equal(Path.Combine(rig.Obs.Roots.Videos, "NVIDIA", "Desktop"), service.SuggestedClipFolder());
        Assert.Null(service.ReplayFolder());
        Directory.CreateDirectory(rig.Obs.Roots.Videos);
        Assert.Equal(rig.Obs.Roots.Videos, service.ReplayFolder());

        service.RememberChoices(new ClipChoices { ReplaySeconds = 300, TrimToLength = false, ScreenshotShutter = false });
        Assert.Equal((300, false, false, "F12"), (service.TrimTargetSeconds(), service.TrimEnabled(), service.ShutterEnabled(), service.SaveBind().Label));

        rig.Obs.Tree.File("Users/p/AppData/Roaming/CitizenFX/fivem.cfg", "bind keyboard F12 \"e\"\n");
        Assert.Equal("OBS_KEY_MOUSE5", service.PreferSaveKey(new ClipChoices(), log: true).SaveReplay.ObsKey);
        service.Note("hello");
        Assert.Contains("save key: F12 is bound in FiveM, using Mouse 5.", rig.Log);
        Assert.Contains(" hello", rig.Log);
    }
}

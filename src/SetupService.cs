using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace VelriFen.Setup.Core;

/// <summary>
/// Optional dependencies left null switch off the features that use them: no startup entry, no
/// cadence shortcut, no game-running check, no audio-rate or endpoint reads and no runtime checks.
/// The NVENC probe and the license client instead fall back to built-in defaults.
/// </summary>
public sealed class SetupService
{
    public SetupService(
        SetupRoots roots,
        IProcessGate process,
        IGpuProbe gpu,
        IConflictProbe conflicts,
        Func<DateTimeOffset>? clock = null,
        IRecorderStartup? startup = null,
        ICadenceLook? cadence = null,
        bool preview = false,
        INvencProbe? nvenc = null,
        IInstantReplayProbe? instantReplay = null,
        ILicenseApi? licenses = null,
        IGameGate? games = null,
        IAudioRateProbe? audio = null,
        IAudioEndpoints? endpoints = null,
        IObsRuntime? runtime = null
    )
    {
        _roots = roots;
        _process = process;
        _gpu = gpu;
        _conflicts = conflicts;
        // Every timestamp here comes from this clock: log lines, license checks, backups,
        // screenshot plans and crash scans, so a test clock moves them all together.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _startup = startup;
        _cadence = cadence;
        _nvenc = nvenc ?? new FixedNvencProbe();
        _instantReplay = instantReplay;
        _licenses = licenses ?? new LemonSqueezyClient();
        _games = games;
        _audio = audio;
        _endpoints = endpoints;
        _runtime = runtime;

        _preview = preview;
        // Preview mode skips the store migration and the chime check, so nothing on disk is
        // touched and ChimePaths stays Clear.
        if (!preview)
        {
            // Runs before the locator and backup store are built and before RefreshChimePath, so
            // both start from the migrated companion directory. It is told whether OBS is running
            // at construction time.
            CompanionStore.Migrate(roots, process.IsRecorderRunning());
            RefreshChimePath();
        }
        // The locator and backup store are created in preview mode too, so read-only calls such as
        // Detect and ListBackups still work there.
        _locator = new ObsLocator(roots);
        _backups = new BackupStore(roots, _clock);
    }

    /// <summary>
    /// The last status from RefreshChimePath; Clear until the first refresh, and always Clear in
    /// preview mode.
    /// </summary>
    public ChimePathStatus ChimePaths { get; private set; } = ChimePathStatus.Clear;
    public SetupRoots Roots => _roots;

    /// <summary>
    /// Called once as the disguise closes OBS, before any later write can
    /// touch the profile.
    /// </summary>
    public void CaptureDockBeforeDisguise()
    {
        if (_preview)
        {
            return;
        }
        var configRoot = RecorderConfig();
        // Adopting an earlier backup's DockState first means a layout saved before this run can
        // serve as the snapshot instead of the current, possibly drifted, file.
        var adopted = DockLayout.TryAdoptPriorBackup(_roots, configRoot);
        if (adopted != null)
        {
            Log("dock: snapshotted DockState from earlier backup " + adopted);
        }
        // With OBS open the dock file is only checked and the drift logged once; with OBS closed a
        // drifted layout is put back first, so the snapshot taken below records the restored
        // layout rather than the drifted one.
        if (_process.IsRecorderRunning())
        {
            if (DockLayout.Drifted(_roots, configRoot))
            {
                LogDockLeftOpen();
            }
        }
        else if (DockLayout.RestoreIfDrifted(_roots, configRoot))
        {
            Log("dock: restored DockState");
        }
        // CaptureFirst runs in both branches and reports true only when it wrote a snapshot, which
        // is when the log line appears.
        if (DockLayout.CaptureFirst(_roots, configRoot))
        {
            Log("dock: snapshotted DockState");
        }
    }

    /// <summary>
    /// Puts the dock layout back when it drifted. Leaves it alone while OBS is
    /// open: it owns that file and would rewrite it when it exits.
    /// </summary>
    public void RestoreDocks(string? configRoot = null)
    {
        if (_preview)
        {
            return;
        }
        // Apply passes its own request's config root; other callers get the saved or detected root
        // from RecorderConfig.
        configRoot ??= RecorderConfig();
        var adopted = DockLayout.TryAdoptPriorBackup(_roots, configRoot);
        if (adopted != null)
        {
            Log("dock: snapshotted DockState from earlier backup " + adopted);
        }
        if (_process.IsRecorderRunning())
        {
            if (DockLayout.Drifted(_roots, configRoot))
            {
                LogDockLeftOpen();
            }
            // Returning here skips the restore entirely, because OBS would write its own layout
            // over the file on exit.
            return;
        }
        if (DockLayout.RestoreIfDrifted(_roots, configRoot))
        {
            Log("dock: restored DockState");
        }
    }

    /// <summary>
    /// Prefers the saved config root when that folder still exists, then a freshly detected one,
    /// and finally returns the saved value even when its folder is gone, which may be null or
    /// blank.
    /// </summary>
    public string? RecorderConfig()
    {
        var state = LoadState();
        if (!string.IsNullOrWhiteSpace(state.ConfigRoot) && Directory.Exists(state.ConfigRoot))
        {
            return state.ConfigRoot;
        }
        var detected = Detect().ConfigRoot;
        if (!string.IsNullOrWhiteSpace(detected))
        {
            return detected;
        }
        return state.ConfigRoot;
    }

    /// <summary>
    /// Logs the "left DockState alone" line at most once per service instance, so repeated checks
    /// while OBS stays open do not fill setup.log.
    /// </summary>
    private void LogDockLeftOpen()
    {
        if (_dockOpenLogged)
        {
            return;
        }
        _dockOpenLogged = true;
        Log("dock: obs open, left DockState alone");
    }

    /// <summary>
    /// Checks the clip chime's files and remembers the result, so the lua and
    /// the preview play the same file.
    /// </summary>
    public ChimePathStatus RefreshChimePath()
    {
        if (_preview)
        {
            return ChimePathStatus.Clear;
        }
        // Ensure is told whether OBS is running; each of its log lines is copied into setup.log
        // before the status is stored in ChimePaths.
        var status = ClipChime.Ensure(_roots, _process.IsRecorderRunning());
        foreach (var line in status.Log)
        {
            Log(line);
        }
        ChimePaths = status;
        return status;
    }

    /// <summary>
    /// Preview mode only reads the license file. Otherwise the result of the last check is reused
    /// until the license file's token changes.
    /// </summary>
    public LicenseSnapshot License()
    {
        if (_preview)
        {
            return SetupLicense.Read(_roots);
        }
        var token = SetupLicense.FileToken(_roots);
        // All three conditions must hold: a check has happened in this process, its result is
        // kept, and the token on disk is the one that result was keyed to.
        if (_licenseChecked && _licenseCached != null && _licenseToken == token)
        {
            return _licenseCached;
        }
        // Only the first check in the process is flagged as the startup check; every later one,
        // after a token change, passes false.
        var startup = !_licenseChecked;
        _licenseCached = SetupLicense.Check(_roots, _licenses, _clock(), startup);
        _licenseChecked = true;
        // Reading the token after Check keys the cache to whatever file the check left behind, so
        // a file written during the check does not force another check on the next call.
        _licenseToken = SetupLicense.FileToken(_roots);
        return _licenseCached;
    }

    /// <summary>
    /// In preview mode the key is ignored and the current license state returned. A successful
    /// activation is logged; the snapshot is cached either way.
    /// </summary>
    public LicenseSnapshot Activate(string key)
    {
        if (_preview)
        {
            return License();
        }
        var result = SetupLicense.Activate(_roots, key, _clock(), _licenses);
        if (result.Activated)
        {
            Log("license saved");
        }
        RememberLicense(result);
        return result;
    }

    /// <summary>
    /// Logs "license cleared" whatever the result says, then caches the snapshot so the next
    /// License call does not check again.
    /// </summary>
    public LicenseSnapshot Deactivate()
    {
        if (_preview)
        {
            return License();
        }
        var result = SetupLicense.Deactivate(_roots, _licenses);
        Log("license cleared");
        RememberLicense(result);
        return result;
    }

    /// <summary>
    /// Updates the same three fields License uses, so the next License call returns this snapshot
    /// until the license file's token changes.
    /// </summary>
    private void RememberLicense(LicenseSnapshot result)
    {
        _licenseChecked = true;
        _licenseCached = result;
        _licenseToken = SetupLicense.FileToken(_roots);
    }

    public ConflictReport Conflicts() => _conflicts.Probe();

    /// <summary>
    /// Detect searches for an installation; Inspect below examines one given config root.
    /// </summary>
    public DetectionResult Detect() => _locator.Detect();

    public GpuKind Graphics() => _gpu.Detect();

    public DetectionResult Inspect(string configRoot) => _locator.Inspect(configRoot);

    /// <summary>
    /// The default clip folder under the user's Videos folder, passed through PreferRealPath so a
    /// linked folder resolves to its target.
    /// </summary>
    public string SuggestedClipFolder() =>
        PathRules.PreferRealPath(PathRules.DefaultClipFolder(_roots.Videos)).Path;

    /// <summary>
    /// The folder replays save to: the last applied folder, else the profile's
    /// save folder, else the suggested clip folder. Null when none exists.
    /// </summary>
    public string? ReplayFolder()
    {
        // Each candidate is only used if its folder exists now; a saved path for a deleted folder
        // falls through to the next.
        var state = LoadState();
        if (!string.IsNullOrWhiteSpace(state.LastOutputPath) && Directory.Exists(state.LastOutputPath))
        {
            return state.LastOutputPath;
        }
        // Any failure reading or resolving the profile's save path drops straight to the suggested
        // folder.
        try
        {
            var basic = BasicPath();
            if (!string.IsNullOrEmpty(basic) && File.Exists(basic))
            {
                var snap = ObsLocator.ReadOutput(basic);
                if (!string.IsNullOrWhiteSpace(snap.RawPath))
                {
                    // The raw path from the profile is resolved through PreferRealPath before its
                    // existence is checked.
                    var resolved = PathRules.PreferRealPath(snap.RawPath).Path;
                    if (Directory.Exists(resolved))
                    {
                        return resolved;
                    }
                }
            }
        }
        catch { /* fall through to the default */ }
        var fallback = SuggestedClipFolder();
        return Directory.Exists(fallback) ? fallback : null;
    }

    /// <summary>
    /// Read-only counterpart of Apply: it runs the same checks in nearly the same order and
    /// describes the changes, but writes nothing, so the caller can show what Apply would do and
    /// the first reason it would refuse. The save key swap here is not logged.
    /// </summary>
    public ApplyPreview Preview(ApplyRequest request)
    {
        // A save key FiveM already binds is swapped for a free one.
        var clip = PreferSaveKey(request.Clip.ForOutput());
        var keyProblem = clip.Validate();
        // Built before anything can refuse, so a refused preview still lists
        // the warnings.
        var warnings = CollectWarnings();
        // Outside preview mode this can run the NVENC probe and update _lastProbe, so a preview
        // can change what LookAtClips reports.
        var encoder = DecideEncoder(request);
        var captureNote = ScreenshotKeys.Note(clip, FiveMBinds.ReadCfg(_roots));
        if (captureNote != null)
        {
            warnings.Add(captureNote);
        }
        // The current hotkey is read tolerantly: a missing or unparsable profile yields null and
        // the merge is planned against that.
        var merge = ReplayHotkey.Merge(
            ReadReplayHotkey(request.BasicIniPath), clip);
        var mic = MicPtt.Plan(request.ConfigRoot, clip);

        // A bad folder path returns at once with CanAttempt false and no Changes, but still
        // carries the warnings and the encoder decision gathered above.
        var resolvedPath = ResolveOutput(request.RequestedPath);
        if (resolvedPath.Error != null)
        {
            return new ApplyPreview
            {
                CanAttempt = false,
                BlockingMessage = resolvedPath.Error,
                Warnings = warnings,
                Encoder = encoder,
            };
        }
        // A note about a linked folder goes to the front of the warnings so it is seen first.
        if (resolvedPath.WasLink && resolvedPath.Note != null)
        {
            warnings.Insert(0, resolvedPath.Note);
        }

        // Only the first blocking reason is kept, in this order: invalid keys, license, OBS
        // running, missing profile, gallery root. The key and missing-profile messages carry no
        // code.
        string? blocking = null;
        string? code = null;
        if (keyProblem != null)
        {
            blocking = keyProblem;
        }
        else if (!License().Activated)
        {
            blocking = License().Message;
            code = "license";
        }
        else if (_process.IsRecorderRunning())
        {
            blocking = "Quit OBS Studio completely, including its tray icon, then apply. This helper does not change settings while it is open.";
            code = "recorder-running";
        }
        else if (string.IsNullOrWhiteSpace(request.BasicIniPath) || !File.Exists(request.BasicIniPath))
        {
            blocking = "The profile file is missing. Find the recorder again.";
        }
        else if (PathRules.IsGalleryRoot(_roots.Videos, resolvedPath.Path))
        {
            blocking = "That folder is the NVIDIA gallery root (Videos\\NVIDIA). Put clips in a subfolder, usually Videos\\NVIDIA\\Desktop.";
            code = "gallery-root";
        }

        // A folder outside the gallery asks for confirmation only when nothing else blocks and the
        // request has not confirmed it yet.
        var later = !PathRules.IsUnderGallery(_roots.Videos, resolvedPath.Path);
        if (later && blocking == null && !request.AcknowledgeCustomPath)
        {
            blocking = "That folder is outside Videos\\NVIDIA, so the gallery may not list the clips. Confirm the folder to continue.";
            code = "needs-acknowledgement";
        }

        TryAddSubdirWarning(request.BasicIniPath, warnings);
        if (!string.IsNullOrEmpty(mic.Warning))
        {
            warnings.Add(mic.Warning);
        }
        // Inspect only reads the scenes; the note says either that recording stays as it is or
        // what Apply will change.
        var recording = GameScenes.Inspect(request.ConfigRoot);
        return new ApplyPreview
        {
            CanAttempt = blocking == null,
            BlockingMessage = blocking,
            Code = code,
            ResolvedPath = resolvedPath.Path,
            RequiresAcknowledgement = later && !PathRules.IsGalleryRoot(_roots.Videos, resolvedPath.Path),
            WasLink = resolvedPath.WasLink,
            Changes = Describe(resolvedPath.Path, encoder, clip, merge, mic,
                new GameSceneResult
                {
                    Status = recording,
                    Note = recording.KeepAsIs
                        ? "Recording stays Game Capture on " + recording.SceneName + "."
                        : recording.Headline + ". " + recording.Action + " when this is applied.",
                },
                new ChimeResult
                {
                    Note = clip.ChimeOnSave
                        ? "A short chime plays when a clip saves."
                        : "No chime plays when a clip saves.",
                }),
            Warnings = warnings,
            Encoder = encoder,
        };
    }

    public ApplyResult Apply(ApplyRequest request)
    {
        // Preview mode refuses outright with code "preview", before the save key is even chosen.
        if (_preview)
        {
            return ApplyResult.Fail("Preview only. Nothing was written.", "preview");
        }

        // The same key swap as Preview, but logged, so setup.log records which key replaced one
        // FiveM already binds.
        var clip = PreferSaveKey(request.Clip.ForOutput(), true);
        // The chime files are checked again before the apply, so the status used later is current.
        RefreshChimePath();
        // The checks run cheapest and least destructive first; each failure returns before any
        // file is touched.
        var keyProblem = clip.Validate();
        if (keyProblem != null)
        {
            return ApplyResult.Fail(keyProblem);
        }
        if (!License().Activated)
        {
            return ApplyResult.Fail(License().Message, "license");
        }
        if (_process.IsRecorderRunning())
        {
            return ApplyResult.Fail(
                "Quit OBS Studio completely, including its tray icon, then apply. If it is open, it will overwrite these files when it exits.",
                "recorder-running");
        }
        // Trim and stamp rewrite a clip in place, so wait until none is
        // running before writing OBS's configuration.
        if (!ClipWork.WaitUntilIdle())
        {
            return ApplyResult.Fail(
                "A clip is still being trimmed or stamped. Wait for that to finish, then apply again.");
        }

        // The folder path is resolved exactly as Preview does, so both report the same folder.
        var resolvedPath = ResolveOutput(request.RequestedPath);
        if (resolvedPath.Error != null)
        {
            return ApplyResult.Fail(resolvedPath.Error);
        }
        if (PathRules.IsGalleryRoot(_roots.Videos, resolvedPath.Path))
        {
            return ApplyResult.Fail("That folder is the NVIDIA gallery root (Videos\\NVIDIA). Put clips in a subfolder, usually Videos\\NVIDIA\\Desktop.", "gallery-root");
        }
        if (!PathRules.IsUnderGallery(_roots.Videos, resolvedPath.Path) && !request.AcknowledgeCustomPath)
        {
            return ApplyResult.Fail("That folder is outside Videos\\NVIDIA, so the gallery may not list the clips. Confirm the folder to continue.", "needs-acknowledgement");
        }
        // Both paths must be given; the null-forgiving uses of ConfigRoot below rely on this check
        // having passed.
        if (string.IsNullOrWhiteSpace(request.ConfigRoot) || string.IsNullOrWhiteSpace(request.BasicIniPath))
        {
            return ApplyResult.Fail("Find the recorder and choose a profile before applying.", "order");
        }
        if (!File.Exists(request.BasicIniPath))
        {
            return ApplyResult.Fail("The profile file is missing. Find the recorder again.");
        }

        // The profile is parsed before the folder is created or a backup taken, so a profile that
        // cannot be parsed leaves nothing changed apart from a raw copy.
        IniDocument doc;
        try
        {
            doc = IniFiles.Load(request.BasicIniPath);
        }
        catch (IniFormatException ex)
        {
            string? saved;
            try
            {
                // The raw copy is stored through the backup store; if even that fails, the message
                // says no copy exists.
                saved = _backups.BackupRawFile(request.ConfigRoot!, request.BasicIniPath, "Unparsed profile copy");
            }
            catch (Exception copyEx)
            {
                return ApplyResult.Fail("The profile file could not be parsed, and a copy could not be saved (" + copyEx.Message + "). It was not changed.", "parse-failed");
            }
            return ApplyResult.Fail("The profile file could not be parsed, so it was not changed. A copy was saved (" + saved + "). " + ex.Message, "parse-failed");
        }

        try
        {
            // The save folder is created before the backup. A failure here returns before the
            // profile is touched.
            Directory.CreateDirectory(resolvedPath.Path);
        }
        catch (Exception ex)
        {
            return ApplyResult.Fail("Could not create the save folder: " + ex.Message);
        }

        BackupManifest backup;
        try
        {
            // The backup comes before any write. Its id appears in the hotkey refusals below and
            // is what the catch block restores.
            backup = _backups.Create(request.ConfigRoot!, "Before VelriFen Configurator applied clip defaults");
        }
        catch (Exception ex)
        {
            return ApplyResult.Fail("Backup failed, so nothing was changed. " + ex.Message);
        }

        // The Save Replay value and the text of every other hotkey are captured before any edit,
        // so the checks below can prove only Save Replay changed.
        var hotkeyBefore = doc.Get("Hotkeys", "ReplayBuffer");
        var hotkeysBefore = HotkeysExceptReplay(doc);
        var encoder = DecideEncoder(request);
        var merge = ReplayHotkey.Merge(hotkeyBefore, clip);
        // A profile already in Advanced mode gets the matching encoder there too.
        var wasAdvanced = string.Equals(doc.Get("Output", "Mode"), "Advanced", StringComparison.OrdinalIgnoreCase);
        var precise = false;
        // With the "Stream" quality token the stream encoder is kept in step with the recording
        // encoder below.
        var sameAsStream = clip.QualityToken == "Stream";
        // Only a profile already in Advanced mode gets an AdvOut encoder id; for a Simple profile
        // the AdvOut section is left alone.
        string? advancedId = wasAdvanced ? encoder.AdvancedId : null;
        // The buffer is sized from the same numbers the bitrate comes from, so
        // a clip is bounded by the clock and not by whatever the game was doing.
        var replayMb = ReplayBudget.Megabytes(
            clip.ReplaySeconds, clip.CanvasWidth, clip.CanvasHeight, clip.Fps);
        // Both the written seconds and the megabyte budget come from ReplayBudget, and Verify and
        // Describe call the same functions, so all three agree on the numbers.
        var writtenSeconds = ReplayBudget.WrittenSeconds(clip.ReplaySeconds);
        doc.Set("Output", "Mode", precise ? "Advanced" : "Simple");
        doc.Set("SimpleOutput", "FilePath", PathRules.ToConfigValue(resolvedPath.Path));
        // Replay is switched on, and its length, memory budget, file prefix, container and quality
        // are set together in the SimpleOutput section.
        doc.Set("SimpleOutput", "RecRB", "true");
        doc.Set("SimpleOutput", "RecRBTime", writtenSeconds.ToString(CultureInfo.InvariantCulture));
        doc.Set("SimpleOutput", "RecRBSize", replayMb.ToString(CultureInfo.InvariantCulture));
        doc.Set("SimpleOutput", "RecRBPrefix", "Replay");
        doc.Set("SimpleOutput", "RecFormat2", "mp4");
        doc.Set("SimpleOutput", "RecQuality", clip.QualityToken);
        // Clips go in the main folder: a filename format with subfolders is
        // flattened.
        var fileFormat = doc.Get("Output", "FilenameFormatting");
        // Any forward or backslash in the format would put clips in subfolders, so it is replaced
        // by a flat date-time pattern; for example "%CCYY/%MM/%hh-%mm" becomes "%CCYY-%MM-%DD
        // %hh-%mm-%ss". Verify rejects any slash left over.
        if (!string.IsNullOrEmpty(fileFormat) && (fileFormat.Contains('/') || fileFormat.Contains('\\')))
        {
            doc.Set("Output", "FilenameFormatting", "%CCYY-%MM-%DD %hh-%mm-%ss");
        }

        // Frame rate. 120 has a flag; anything else uses the common-rate number.
        if (clip.Fps == 120)
        {
            // For 120 the integer type (FPSType 1) is used with FPSInt 120.
            doc.Set("Video", "FPSType", "1");
            doc.Set("Video", "FPSInt", "120");
        }
        else
        {
            // Every other rate uses the common-rate type; for example 60 fps writes FPSType 0 and
            // FPSCommon "60". Verify checks the same pair.
            doc.Set("Video", "FPSType", "0");
            doc.Set("Video", "FPSCommon", clip.Fps.ToString(CultureInfo.InvariantCulture));
        }
        // Output canvas only. The base canvas is the game and stays as it is.
        doc.Set("Video", "OutputCX", clip.CanvasWidth.ToString(CultureInfo.InvariantCulture));
        doc.Set("Video", "OutputCY", clip.CanvasHeight.ToString(CultureInfo.InvariantCulture));
        // Output scaling is fixed to lanczos; Verify compares it ignoring case.
        doc.Set("Video", "ScaleType", "lanczos");
        // An encoder is written only when the decision says to write and names an id; otherwise
        // the profile keeps its encoder and LogEncoder records it as unchanged.
        if (encoder.Write && encoder.Id != null)
        {
            doc.Set("SimpleOutput", "RecEncoder", encoder.Id);
            // Stream quality keeps the stream encoder in step with the
            // recording one, as does a fallback away from nvenc.
            if (sameAsStream || (encoder.FellBack && string.Equals(
                doc.Get("SimpleOutput", "StreamEncoder"), "nvenc",
                StringComparison.OrdinalIgnoreCase)))
            {
                // For example, after a failed NVENC test picks x264, a profile whose StreamEncoder
                // was "nvenc" gets "x264" there too; a stream encoder set to something else is
                // kept unless the quality is Stream.
                doc.Set("SimpleOutput", "StreamEncoder", encoder.Id);
            }
        }
        // The NVENC preset is written from the clip choice only when the decision asks for it; the
        // x264 preset below is always "veryfast".
        if (encoder.WritePreset)
        {
            doc.Set("SimpleOutput", "NVENCPreset2", clip.NvencPreset);
        }
        if (encoder.WriteX264Preset)
        {
            doc.Set("SimpleOutput", "Preset", "veryfast");
        }
        if (precise)
        {
            PreciseOutput.WriteAdvOut(doc, resolvedPath.Path, clip, writtenSeconds, replayMb);
        }
        else if (advancedId != null)
        {
            // For a profile that was in Advanced mode, the AdvOut encoder is set to the matching
            // Advanced id, so switching back to Advanced uses the same encoder.
            doc.Set("AdvOut", "RecEncoder", advancedId);
        }

        // First check: none of the output and video edits above may have altered any hotkey.
        // Refusing here happens before anything is written to disk.
        if (HotkeysExceptReplay(doc) != hotkeysBefore)
        {
            return ApplyResult.Fail("Refusing to write because a hotkey other than Save Replay would change. The profile was not modified. Backup: " + backup.Id);
        }
        // The merged Save Replay value is written only when the merge asks for it; otherwise the
        // existing binding stays as it was.
        if (merge.Write && merge.Value != null)
        {
            doc.Set("Hotkeys", "ReplayBuffer", merge.Value);
        }
        // Second check, after Save Replay was set: the other hotkeys must still read exactly as
        // before, which confirms the merge touched only its own key.
        if (HotkeysExceptReplay(doc) != hotkeysBefore)
        {
            return ApplyResult.Fail("Refusing to write because a hotkey other than Save Replay would change. The profile was not modified. Backup: " + backup.Id);
        }

        doc.CollapseSection("SimpleOutput");

        // recordEncoder.json rides beside the .ini, so undoing a precise
        // apply has to put that file back too, not just the profile.
        var encoderFile = PreciseOutput.EncoderPath(request.BasicIniPath);
        byte[]? encoderBefore = null;
        bool hadEncoderFile = false;
        if (precise && File.Exists(encoderFile))
        {
            encoderBefore = File.ReadAllBytes(encoderFile);
            hadEncoderFile = true;
        }
        var encoderWritten = false;

        try
        {
            // The profile is saved, then read back from disk and checked. Any exception from here
            // to the end of the block, including a failed verification or profile pointer, lands
            // in the catch and restores the backup.
            IniFiles.SaveAtomic(request.BasicIniPath, doc);
            if (precise)
            {
                PreciseOutput.WriteEncoderFile(encoderFile);
                encoderWritten = true;
            }
            var saved = IniFiles.Load(request.BasicIniPath);
            // The expected Save Replay value is the merged value when one was written, and
            // otherwise the value read before the edits.
            Verify(saved, resolvedPath.Path, encoder, clip,
                merge.Write ? merge.Value! : hotkeyBefore, sameAsStream, advancedId,
                precise, encoderFile);
            // The hotkey check is repeated on the reloaded file, so a change made while saving is
            // caught as well as one made in memory.
            if (HotkeysExceptReplay(saved) != hotkeysBefore)
            {
                throw new InvalidOperationException("A hotkey other than Save Replay changed on disk.");
            }
            // The profile pointer is written only when the request asks for it and names a
            // profile.
            if (request.WriteProfilePointer && !string.IsNullOrWhiteSpace(request.ProfileName))
            {
                WriteProfilePointer(request.ConfigRoot!, request.ProfileName);
            }
        }
        catch (Exception ex)
        {
            // Undo the encoder file too, or a restore leaves it behind.
            if (encoderWritten)
            {
                try
                {
                    if (hadEncoderFile && encoderBefore != null)
                        File.WriteAllBytes(encoderFile, encoderBefore);
                    else if (File.Exists(encoderFile))
                        File.Delete(encoderFile);
                }
                catch (IOException) { }
            }
            // The backup is restored for any failure in the block; a restore that reports failure
            // is turned into an exception so both error messages reach the caller.
            try
            {
                var restored = _backups.Restore(backup.Id);
                if (!restored.Ok)
                {
                    throw new IOException(restored.Message);
                }
            }
            catch (Exception restoreEx)
            {
                // The backup id is included so the caller can point to the files that still hold
                // the old settings.
                return ApplyResult.Fail("Write failed (" + ex.Message + ") and restore also failed (" + restoreEx.Message + "). Backup id: " + backup.Id, "verify-failed");
            }
            return ApplyResult.Fail("The profile was not accepted, so the backup was restored. " + ex.Message, "verify-failed");
        }

        // From here on, steps report problems as warnings in the result and do not restore the
        // backup.
        var warnings = CollectWarnings(resolvedPath.Note);
        TryAddSubdirWarning(request.BasicIniPath, warnings);
        // A fallback note is not added as a warning; the result carries it in EncoderNote and
        // EncoderFellBack.
        if (!encoder.FellBack && !string.IsNullOrEmpty(encoder.Note))
        {
            warnings.Add(encoder.Note);
        }
        // A malformed existing Save Replay binding is reported with the merge's note.
        if (merge.Malformed)
        {
            warnings.Add(merge.Note);
        }
        var captureNote = ScreenshotKeys.Note(clip, FiveMBinds.ReadCfg(_roots));
        if (captureNote != null)
        {
            warnings.Add(captureNote);
        }
        // Recording is pointed at the game window.
        var recording = GameScenes.TryApply(request.ConfigRoot, FiveMCapture.FindExe(_roots));
        if (!string.IsNullOrEmpty(recording.Warning))
        {
            warnings.Add(recording.Warning);
        }
        // Push-to-talk for the microphone.
        var micResult = MicPtt.TryApply(request.ConfigRoot, clip);
        if (!string.IsNullOrEmpty(micResult.Warning))
        {
            warnings.Add(micResult.Warning);
        }

        // The push-to-talk release delay.
        var delayResult = MicPtt.ApplyReleaseDelay(request.ConfigRoot);
        if (!string.IsNullOrEmpty(delayResult.Warning))
        {
            warnings.Add(delayResult.Warning);
        }
        if (delayResult.Changed)
        {
            Log(delayResult.Note);
        }
        // PinAudio returns a note only when it changed the scene or failed to save it; either way
        // the note is logged and shown as a warning.
        var pinNote = PinAudio(request.ConfigRoot);
        if (!string.IsNullOrEmpty(pinNote))
        {
            Log("audio pin: " + pinNote);
            warnings.Add(pinNote);
        }
        // The save chime is merged last.
        var chime = ClipChime.Apply(_roots, request.ConfigRoot!, clip.ChimeOnSave);
        foreach (var line in chime.Log)
        {
            Log(line);
        }
        if (!string.IsNullOrEmpty(chime.Warning))
        {
            warnings.Add(chime.Warning);
        }
        // The cadence shortcut is the last edit; any exception from it comes back as warning text
        // instead of failing the apply.
        var cadenceWarning = ApplyCadence(request);
        if (!string.IsNullOrEmpty(cadenceWarning))
        {
            warnings.Add(cadenceWarning);
        }
        LogEncoder(encoder, clip, sameAsStream, advancedId);
        Log("replay: chosen " + clip.ReplaySeconds.ToString(CultureInfo.InvariantCulture) +
            "s RecRBTime=" + writtenSeconds.ToString(CultureInfo.InvariantCulture) +
            " RecRBSize=" + replayMb.ToString(CultureInfo.InvariantCulture));
        Log("applied profile " + request.ProfileName + " backup " + backup.Id);
        // Apply runs while OBS is closed, so the dock layout can be put back now.
        RestoreDocks(request.ConfigRoot);
        // HotkeysUntouched is true when the merge wrote nothing, and NeedsGameMatch tells the
        // caller whether the game window has to be matched by hand.
        return new ApplyResult
        {
            Ok = true,
            Message = "Clip defaults are saved. Replay is on, and the save folder is " + resolvedPath.Path + ".",
            BackupId = backup.Id,
            OutputPath = resolvedPath.Path,
            EncoderWritten = encoder.Write,
            EncoderId = encoder.Id,
            EncoderNote = encoder.Note,
            EncoderFellBack = encoder.FellBack,
            HotkeysUntouched = !merge.Write,
            SaveReplayNote = merge.Note,
            MicNote = micResult.Note,
            RadioNote = RadioPtt.Note(clip.RadioPtt, clip.RadioPttExtra),
            RecordingNote = recording.Note,
            Warnings = warnings,
            Changes = Describe(resolvedPath.Path, encoder, clip, merge, micResult, recording, chime),
            NeedsGameMatch = GameWindowMatch.NeedsManual(recording.Status.Kind),
        };
    }

    /// <summary>
    /// Returns null when no cadence service is injected or when it reports nothing. The setting
    /// comes from the request's own clip choices, and the shortcut goes in the Desktop folder under
    /// the user profile.
    /// </summary>
    private string? ApplyCadence(ApplyRequest request)
    {
        if (_cadence == null)
        {
            return null;
        }
        try
        {
            return _cadence.Apply(new CadenceRequest
            {
                Enabled = request.Clip.DisguiseCadence,
                RecorderExe = request.RecorderExe,
                CompanionExe = request.CompanionExe,
                DesktopDirectory = Path.Combine(_roots.UserProfile, "Desktop"),
                DataDirectory = _roots.CompanionDir,
                Arguments = "--cadence",
            });
        }
        catch (Exception ex)
        {
            return "Cadence shortcut was left alone (" + ex.Message + ").";
        }
    }

    /// <summary>
    /// Decides the startup entry each time the app runs: on for a first run, on when the user never
    /// made a choice, and the saved choice otherwise. Preview mode changes nothing.
    /// </summary>
    public string? EnsureStartupEntry(string exePath)
    {
        if (_preview)
        {
            return null;
        }
        // The very first run has no saved state yet, so the startup entry
        // follows the default, which is on.
        if (!File.Exists(StatePath()))
        {
            return ApplyStartup(new ClipChoices { StartWithWindows = true }, exePath);
        }

        var state = LoadState();
        // StartWithWindowsChosen is true only after SetStartWithWindows; anything else means the
        // saved value is just a default.
        if (state.StartWithWindowsChosen != true)
        {
            // Without a recorded decision the saved value was only the
            // default, so it is moved to on.
            if (state.StartWithWindows != true)
            {
                // The default is written back as true so later reads agree with the entry; a
                // failed save is ignored and the entry is still applied.
                state.StartWithWindows = true;
                try { SaveState(state); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            return ApplyStartup(new ClipChoices { StartWithWindows = true }, exePath);
        }

        // A recorded decision is honoured, and a missing value counts as on: only an explicit
        // false turns the entry off.
        return ApplyStartup(new ClipChoices
        {
            StartWithWindows = state.StartWithWindows != false,
        }, exePath);
    }

    /// <summary>
    /// Switches the Windows startup entry and remembers the choice. Returns a
    /// note when the entry could not be changed.
    /// </summary>
    public string? SetStartWithWindows(bool on, string exePath)
    {
        if (_preview)
        {
            return null;
        }
        // The choice is marked as made, so EnsureStartupEntry stops resetting it to on; a failed
        // save still switches the entry.
        var state = LoadState();
        state.StartWithWindows = on;
        state.StartWithWindowsChosen = true;
        try { SaveState(state); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return ApplyStartup(new ClipChoices { StartWithWindows = on }, exePath);
    }

    /// <summary>
    /// Returns null in preview mode or with no startup service. Otherwise it returns a note when
    /// the entry was enabled for a blank exe path, or the exception message when the change failed.
    /// </summary>
    public string? ApplyStartup(ClipChoices choices, string exe)
    {
        if (_preview || _startup == null)
        {
            return null;
        }
        try
        {
            _startup.Apply(new RecorderStartupRequest
            {
                Enabled = choices.StartWithWindows,
                ExePath = exe,
                Arguments = choices.StartWithWindows ? "--startup" : "",
            });
            return choices.StartWithWindows && string.IsNullOrWhiteSpace(exe)
                ? "VelriFen Configurator was not found, so it was not added to Windows startup."
                : null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Points the watch folder at the save folder written in the given profile, then checks the
    /// match by reading that profile again. It requires a valid license, an existing profile, a
    /// save folder and replay switched on, in that order.
    /// </summary>
    public SyncResult Sync(string? configRoot, string? basicIniPath, string? backupId)
    {
        if (_preview)
        {
            return SyncResult.Fail("Preview only. Nothing was written.", "preview");
        }
        if (!License().Activated)
        {
            return SyncResult.Fail(License().Message, "license");
        }
        if (string.IsNullOrWhiteSpace(basicIniPath) || !File.Exists(basicIniPath))
        {
            return SyncResult.Fail("Apply clip defaults before matching the watch folder.", "order");
        }

        OutputSnapshot snap;
        try
        {
            snap = ObsLocator.ReadOutput(basicIniPath);
        }
        catch (Exception ex)
        {
            return SyncResult.Fail("The recorder profile could not be read (" + ex.Message + ").");
        }

        // Canonical yields null when the profile has no usable save path, which ends the sync
        // before anything is created.
        var target = PathRules.Canonical(snap.RawPath);
        if (target == null)
        {
            return SyncResult.Fail("The recorder has no save folder to match.");
        }
        if (!snap.ReplayOn)
        {
            return SyncResult.Fail("Replay is not on in the profile. Apply clip defaults first.");
        }
        try
        {
            // The folder is created before the backup, so the watch folder never points at a
            // folder that does not exist.
            Directory.CreateDirectory(target);
        }
        catch (Exception ex)
        {
            return SyncResult.Fail("Could not create the save folder: " + ex.Message);
        }

        string syncBackup;
        try
        {
            // Testicle's settings need the same restore path as the recorder's.
            // Add them to the recorder backup when there is one, otherwise take
            // a watch-only backup of their own.
            if (!string.IsNullOrEmpty(backupId) && _backups.Exists(backupId))
            {
                // Adding the watch snapshot to the recorder's backup lets one restore of that id
                // put back both sets of files.
                _backups.AddWatchSnapshot(backupId);
                syncBackup = backupId;
            }
            else
            {
                syncBackup = _backups.CreateWatchOnly(
                    "Before VelriFen Configurator matched the watch folder").Id;
            }
        }
        catch (Exception ex)
        {
            return SyncResult.Fail("Could not back up Testicle's watch settings, so they were not changed. " + ex.Message);
        }
        // The watch file is loaded, given the target folder, and auto-folder detection is turned
        // off with its key marked present, so the fixed folder takes effect.
        var watch = TesticleWatch.Load(_roots);
        watch.Folder = target;
        watch.AutoFolder = false;
        watch.HasAutoFolderKey = true;
        try
        {
            watch.Save(_roots);
        }
        catch (Exception ex)
        {
            return SyncResult.Fail("Could not write Testicle's watch folder: " + ex.Message);
        }

        // The match is checked against the profile on disk, not the detection, and success needs
        // matching paths, an existing folder and replay on. A failed check still leaves the new
        // watch folder in place and returns code "verify-failed".
        var status = MatchFile(basicIniPath);
        var license = License();
        Log("synced watch folder backup " + syncBackup);
        var ok = status.PathsMatch && status.FolderExists && status.ReplayOn;
        return new SyncResult
        {
            Ok = ok,
            Message = ok
                ? "Testicle's watch folder matches the recorder."
                : "Watch folder was written, but it still does not match. " + status.Summary,
            PathsMatch = status.PathsMatch,
            ReplayOn = status.ReplayOn,
            FolderExists = status.FolderExists,
            AutoDetectWouldBeGreen = status.AutoDetectWouldBeGreen,
            OutputPath = target,
            BackupId = syncBackup,
            Level = status.Level,
            License = license,
            Code = ok ? null : "verify-failed",
        };
    }

    /// <summary>
    /// Re-points the watch folder at the save folder of the preferred detection rather than at a
    /// given profile. It backs up only the watch settings and never writes the profile.
    /// </summary>
    public SyncResult ResyncWatchFolder()
    {
        if (_preview)
        {
            return SyncResult.Fail("Preview only. Nothing was written.", "preview");
        }
        if (!License().Activated)
        {
            return SyncResult.Fail(License().Message, "license");
        }
        var detection = ResolvePreferred();
        // Detection must be Ready with a save path; otherwise its own note is shown, or a generic
        // message when the note is empty.
        if (detection.Kind != DetectionKind.Ready || string.IsNullOrEmpty(detection.RecordPath))
        {
            return SyncResult.Fail(detection.Note.Length > 0
                ? detection.Note : "Finish setup so there is one recorder profile to follow.");
        }
        try
        {
            Directory.CreateDirectory(detection.RecordPath);
        }
        catch (Exception ex)
        {
            return SyncResult.Fail("Could not create the save folder: " + ex.Message);
        }

        string syncBackup;
        try
        {
            // Back up only Testicle's settings. The recorder profile is not
            // touched here.
            syncBackup = _backups.CreateWatchOnly(
                "Before VelriFen Configurator re-synced the watch folder").Id;
        }
        catch (Exception ex)
        {
            return SyncResult.Fail("Could not back up Testicle's watch settings, so they were not changed. " + ex.Message);
        }
        // The profile's bytes are captured before the watch file is written and compared
        // afterwards. A missing or empty profile skips the comparison.
        var beforeBytes = File.Exists(detection.BasicIniPath)
            ? File.ReadAllBytes(detection.BasicIniPath) : Array.Empty<byte>();
        var watch = TesticleWatch.Load(_roots);
        watch.Folder = detection.RecordPath;
        watch.AutoFolder = false;
        watch.HasAutoFolderKey = true;
        try
        {
            watch.Save(_roots);
        }
        catch (Exception ex)
        {
            return SyncResult.Fail("Could not write Testicle's watch folder: " + ex.Message);
        }
        if (beforeBytes.Length > 0 && detection.BasicIniPath != null &&
            !beforeBytes.AsSpan().SequenceEqual(File.ReadAllBytes(detection.BasicIniPath)))
        {
            return SyncResult.Fail("Re-sync touched the recorder profile. That should not happen.");
        }
        // Unlike Sync, success here needs only matching paths and an existing folder; replay being
        // off does not fail a re-sync.
        var status = ReadMatch();
        Log("resynced watch folder backup " + syncBackup);
        return new SyncResult
        {
            Ok = status.PathsMatch && status.FolderExists,
            Message = status.PathsMatch
                ? "Testicle's watch folder now matches the recorder." : status.Summary,
            PathsMatch = status.PathsMatch,
            ReplayOn = status.ReplayOn,
            FolderExists = status.FolderExists,
            AutoDetectWouldBeGreen = status.AutoDetectWouldBeGreen,
            OutputPath = detection.RecordPath,
            BackupId = syncBackup,
            Level = status.Level,
            License = License(),
        };
    }

    /// <summary>
    /// Compares the preferred detection's save folder with the watch folder and grades the result.
    /// Detection that is not Ready is Red with the detection's note; everything else is Green or
    /// Amber.
    /// </summary>
    public MatchStatus ReadMatch()
    {
        var detection = ResolvePreferred();
        var watch = TesticleWatch.Load(_roots);
        if (detection.Kind != DetectionKind.Ready)
        {
            return new MatchStatus
            {
                Level = MatchLevel.Red,
                WatchPath = watch.Folder,
                Summary = detection.Note,
            };
        }

        var recorder = detection.RecordPath;
        var wanted = watch.Folder;
        // A blank recorder path never counts as matching, even when the watch folder is blank too.
        var paths = PathRules.Same(recorder, wanted) && !string.IsNullOrEmpty(recorder);
        var exists = !string.IsNullOrEmpty(recorder) && Directory.Exists(recorder);
        // Under the gallery means inside Videos\NVIDIA but not its root folder.
        var gallery = !string.IsNullOrEmpty(recorder) &&
            PathRules.IsUnderGallery(_roots.Videos, recorder) &&
            !PathRules.IsGalleryRoot(_roots.Videos, recorder);
        // Kind is already Ready at this point, so this reduces to the folder existing and being
        // inside the gallery.
        var wouldDetect = detection.Kind == DetectionKind.Ready && exists && gallery;

        MatchLevel level;
        string summary;
        // Green needs all three; otherwise the first failing check names the Amber reason. For
        // example, matching paths and an existing folder with replay off give "Folders match, but
        // replay is off."
        if (paths && exists && detection.ReplayOn)
        {
            level = MatchLevel.Green;
            summary = gallery
                ? "Folders match. Replay is on."
                : "Folders match and replay is on. This folder is outside Videos\\NVIDIA, so the gallery may not list the clips.";
        }
        else if (!paths)
        {
            level = MatchLevel.Amber;
            summary = "The recorder and Testicle are not watching the same folder.";
        }
        else if (!exists)
        {
            level = MatchLevel.Amber;
            summary = "The save folder does not exist yet.";
        }
        else
        {
            level = MatchLevel.Amber;
            summary = "Folders match, but replay is off.";
        }

        return new MatchStatus
        {
            Level = level,
            PathsMatch = paths,
            ReplayOn = detection.ReplayOn,
            FolderExists = exists,
            UnderGallery = gallery,
            AutoDetectWouldBeGreen = wouldDetect,
            RecorderPath = recorder,
            WatchPath = wanted,
            ProfileName = detection.ProfileName,
            Summary = summary,
        };
    }

    public IReadOnlyList<BackupSummary> ListBackups() => _backups.List();

    /// <summary>
    /// Needs explicit confirmation and OBS closed before restoring. includeWatch decides whether
    /// the watch settings come back too, and the outcome is logged either way.
    /// </summary>
    public RestoreResult Restore(string backupId, bool confirmed, bool includeWatch)
    {
        if (_preview)
        {
            return RestoreResult.Fail("Preview only. Nothing was written.");
        }
        if (!confirmed)
        {
            return RestoreResult.Fail("Restore replaces recorder settings with the backup. Confirm it before continuing.");
        }
        if (_process.IsRecorderRunning())
        {
            return RestoreResult.Fail("Quit OBS Studio completely, then restore. If it is open, it will overwrite the restored files when it exits.", "recorder-running");
        }
        var result = _backups.Restore(backupId, includeWatch);
        if (result.Ok)
        {
            Log("restored backup " + backupId);
        }
        else
        {
            Log("restore failed " + backupId + " " + result.Message);
        }
        return result;
    }

    /// <summary>
    /// Restores the newest backup that holds files and then removes the save chime. Unlike Restore
    /// it asks for no confirmation.
    /// </summary>
    public RestoreResult RestoreLatest()
    {
        if (_preview)
        {
            return RestoreResult.Fail("Preview only. Nothing was written.");
        }
        if (_process.IsRecorderRunning())
        {
            Log("restore failed Quit OBS Studio completely, then restore. If it is open, it will overwrite the restored files when it exits.");
            return RestoreResult.Fail("Quit OBS Studio completely, then restore. If it is open, it will overwrite the restored files when it exits.", "recorder-running");
        }
        BackupSummary? latest = null;
        // The first entry in List order with at least one file is taken as the latest; entries
        // with no files are skipped.
        foreach (var entry in _backups.List())
        {
            if (entry.FileCount > 0)
            {
                latest = entry;
                break;
            }
        }
        if (latest == null)
        {
            Log("restore failed No OBS backup was found.");
            return RestoreResult.Fail("No OBS backup was found.");
        }

        // The backup's source root is read before restoring, so the chime is removed from the
        // config the backup came from.
        var sourceRoot = _backups.SourceRoot(latest.Id);
        var result = _backups.Restore(latest.Id);
        if (!result.Ok)
        {
            Log("restore failed " + latest.Id + " " + result.Message);
            return result;
        }
        Log("restored backup " + latest.Id);
        // If the backup records no source root, the saved config root is used, then a detected
        // one.
        var target = sourceRoot;
        if (string.IsNullOrWhiteSpace(target))
        {
            target = LoadState().ConfigRoot;
        }
        if (string.IsNullOrWhiteSpace(target))
        {
            target = Detect().ConfigRoot;
        }
        // Passing false removes the chime. Removal is recognised by its log line prefix, and only
        // then does the message mention it.
        var chime = ClipChime.Apply(_roots, target, false);
        foreach (var line in chime.Log)
        {
            Log(line);
        }
        var removed = false;
        foreach (var entry in chime.Log)
        {
            if (entry.StartsWith("chime: removed from ", StringComparison.Ordinal))
            {
                removed = true;
            }
        }
        // A chime warning turns the whole call into a failure, even though the recorder files were
        // already restored.
        if (!string.IsNullOrEmpty(chime.Warning))
        {
            var message = "Recorder settings were restored, but the save chime was left in place. " + chime.Warning;
            Log("restore failed " + latest.Id + " " + message);
            return RestoreResult.Fail(message);
        }
        var text = result.Message;
        if (removed)
        {
            text += " The save chime was removed.";
        }
        return new RestoreResult { Ok = true, Message = text };
    }

    /// <summary>
    /// A missing file gives default state, and so does any read or parse error, so a damaged
    /// state.json reads as empty and the next SaveState replaces it.
    /// </summary>
    public CompanionState LoadState()
    {
        var path = StatePath();
        if (!File.Exists(path))
        {
            return new CompanionState();
        }
        try
        {
            return JsonSerializer.Deserialize<CompanionState>(File.ReadAllText(path), StateJson) ?? new CompanionState();
        }
        catch
        {
            return new CompanionState();
        }
    }

    /// <summary>
    /// Records the finished setup. Unlike RememberChoices, a failed save here throws to the caller.
    /// </summary>
    public void MarkCompleted(string exe, string configRoot, string basicIni, string outputPath, string backupId, ClipChoices? choices = null)
    {
        if (_preview)
        {
            return;
        }
        var state = LoadState();
        state.LaunchExe = exe;
        state.ConfigRoot = configRoot;
        state.BasicIni = basicIni;
        state.LastOutputPath = outputPath;
        state.LastBackupId = backupId;
        state.SetupCompleted = true;
        if (choices != null)
        {
            WriteChoices(state, choices);
        }
        SaveState(state);
    }

    /// <summary>
    /// Stores the choices without marking setup complete; a failed save is ignored.
    /// </summary>
    public void RememberChoices(ClipChoices choices)
    {
        if (_preview)
        {
            return;
        }
        var state = LoadState();
        WriteChoices(state, choices);
        try { SaveState(state); } catch { }
    }

    /// <summary>
    /// Copies each choice onto the state. Every key binding is flattened into six fields (key, the
    /// four modifiers and the label) through WriteKey.
    /// </summary>
    private static void WriteChoices(CompanionState state, ClipChoices choices)
    {
        state.StartReplayWhenOpened = choices.StartReplayWhenOpened;
        state.StartWithWindows = choices.StartWithWindows;
        state.OpenWhenSetupFinishes = choices.OpenWhenSetupFinishes;
        state.DisguiseCadence = choices.DisguiseCadence;
        state.ChimeOnSave = choices.ChimeOnSave;
        state.TrimToLength = choices.TrimToLength;
        state.FixFocusMute = false;
        state.PreciseKeyframes = choices.PreciseKeyframes;
        state.ScreenshotEnabled = choices.ScreenshotEnabled;
        state.ScreenshotShutter = choices.ScreenshotShutter;
        state.Fps = choices.Fps;
        state.ReplaySeconds = choices.ReplaySeconds;
        state.CanvasWidth = choices.CanvasWidth;
        state.CanvasHeight = choices.CanvasHeight;
        WriteKey(choices.SaveReplay, out var saveKey, out var saveShift, out var saveControl, out var saveAlt, out var saveCommand, out var saveLabel);
        state.SaveReplayKey = saveKey;
        state.SaveReplayShift = saveShift;
        state.SaveReplayControl = saveControl;
        state.SaveReplayAlt = saveAlt;
        state.SaveReplayCommand = saveCommand;
        state.SaveReplayLabel = saveLabel;
        WriteKey(choices.SaveReplayExtra, out var saveExtraKey, out var saveExtraShift, out var saveExtraControl, out var saveExtraAlt, out var saveExtraCommand, out var saveExtraLabel);
        state.SaveReplayExtraKey = saveExtraKey;
        state.SaveReplayExtraShift = saveExtraShift;
        state.SaveReplayExtraControl = saveExtraControl;
        state.SaveReplayExtraAlt = saveExtraAlt;
        state.SaveReplayExtraCommand = saveExtraCommand;
        state.SaveReplayExtraLabel = saveExtraLabel;
        WriteKey(choices.MicPtt, out var pttKey, out var pttShift, out var pttControl, out var pttAlt, out var pttCommand, out var pttLabel);
        state.MicPttKey = pttKey;
        state.MicPttShift = pttShift;
        state.MicPttControl = pttControl;
        state.MicPttAlt = pttAlt;
        state.MicPttCommand = pttCommand;
        state.MicPttLabel = pttLabel;
        WriteKey(choices.MicPttExtra, out var pttExtraKey, out var pttExtraShift, out var pttExtraControl, out var pttExtraAlt, out var pttExtraCommand, out var pttExtraLabel);
        state.MicPttExtraKey = pttExtraKey;
        state.MicPttExtraShift = pttExtraShift;
        state.MicPttExtraControl = pttExtraControl;
        state.MicPttExtraAlt = pttExtraAlt;
        state.MicPttExtraCommand = pttExtraCommand;
        state.MicPttExtraLabel = pttExtraLabel;
        WriteKey(choices.RadioPtt, out var radioKey, out var radioShift, out var radioControl, out var radioAlt, out var radioCommand, out var radioLabel);
        state.RadioPttKey = radioKey;
        state.RadioPttShift = radioShift;
        state.RadioPttControl = radioControl;
        state.RadioPttAlt = radioAlt;
        state.RadioPttCommand = radioCommand;
        state.RadioPttLabel = radioLabel;
        WriteKey(choices.ScreenshotKey, out var capKey, out var capShift, out var capControl, out var capAlt, out var capCommand, out var capLabel);
        state.ScreenshotKey = capKey;
        state.ScreenshotShift = capShift;
        state.ScreenshotControl = capControl;
        state.ScreenshotAlt = capAlt;
        state.ScreenshotCommand = capCommand;
        state.ScreenshotLabel = capLabel;
        WriteKey(choices.RadioPttExtra, out var radioExtraKey, out var radioExtraShift, out var radioExtraControl, out var radioExtraAlt, out var radioExtraCommand, out var radioExtraLabel);
        state.RadioPttExtraKey = radioExtraKey;
        state.RadioPttExtraShift = radioExtraShift;
        state.RadioPttExtraControl = radioExtraControl;
        state.RadioPttExtraAlt = radioExtraAlt;
        state.RadioPttExtraCommand = radioExtraCommand;
        state.RadioPttExtraLabel = radioExtraLabel;
    }

    /// <summary>
    /// A binding that does not write is stored as a null key and label with every modifier false;
    /// otherwise its key token, modifiers and label are copied as they are.
    /// </summary>
    private static void WriteKey(KeyBind bind, out string? key, out bool shift, out bool control, out bool alt, out bool command, out string? label)
    {
        if (!bind.Writes)
        {
            key = null;
            shift = control = alt = command = false;
            label = null;
            return;
        }
        key = bind.ObsKey;
        shift = bind.Shift;
        control = bind.Control;
        alt = bind.Alt;
        command = bind.Command;
        label = bind.Label;
    }

    /// <summary>
    /// Writes UTF-8 without a byte order mark and creates the companion directory first. Exceptions
    /// reach the caller, and several callers catch and ignore them.
    /// </summary>
    private void SaveState(CompanionState state)
    {
        Directory.CreateDirectory(_roots.CompanionDir);
        File.WriteAllText(StatePath(), JsonSerializer.Serialize(state, StateJson), new UTF8Encoding(false));
    }

    private string StatePath() => Path.Combine(_roots.CompanionDir, "state.json");

    /// <summary>
    /// Sets Basic.ProfileDir so OBS opens this profile. global.ini is written even when it does not
    /// exist yet, while a missing user.ini is skipped.
    /// </summary>
    private void WriteProfilePointer(string configRoot, string profileName)
    {
        foreach (var file in new[] { "user.ini", "global.ini" })
        {
            var path = Path.Combine(configRoot, file);
            if (!File.Exists(path) && file == "user.ini")
            {
                continue;
            }
            var doc = File.Exists(path) ? IniFiles.Load(path) : new IniDocument();
            doc.Set("Basic", "ProfileDir", profileName);
            IniFiles.SaveAtomic(path, doc);
        }
    }

    /// <summary>
    /// Same grading as ReadMatch, but from the given profile file rather than from detection. Red
    /// appears only when the profile cannot be read.
    /// </summary>
    private MatchStatus MatchFile(string basicIniPath)
    {
        OutputSnapshot snap;
        try
        {
            snap = ObsLocator.ReadOutput(basicIniPath);
        }
        catch (Exception ex)
        {
            return new MatchStatus
            {
                Level = MatchLevel.Red,
                Summary = "The recorder profile could not be read (" + ex.Message + ").",
            };
        }

        var watch = TesticleWatch.Load(_roots);
        var recorder = PathRules.Canonical(snap.RawPath);
        var wanted = watch.Folder;
        var paths = PathRules.Same(recorder, wanted) && !string.IsNullOrEmpty(recorder);
        var exists = !string.IsNullOrEmpty(recorder) && Directory.Exists(recorder);
        var gallery = !string.IsNullOrEmpty(recorder) &&
            PathRules.IsUnderGallery(_roots.Videos, recorder) &&
            !PathRules.IsGalleryRoot(_roots.Videos, recorder);

        MatchLevel level;
        string summary;
        if (paths && exists && snap.ReplayOn)
        {
            level = MatchLevel.Green;
            summary = gallery
                ? "Folders match. Replay is on."
                : "Folders match and replay is on. This folder is outside Videos\\NVIDIA, so the gallery may not list the clips.";
        }
        else if (!paths)
        {
            level = MatchLevel.Amber;
            summary = "The recorder and Testicle are not watching the same folder.";
        }
        else if (!exists)
        {
            level = MatchLevel.Amber;
            summary = "The save folder does not exist yet.";
        }
        else
        {
            level = MatchLevel.Amber;
            summary = "Folders match, but replay is off.";
        }

        return new MatchStatus
        {
            Level = level,
            PathsMatch = paths,
            ReplayOn = snap.ReplayOn,
            FolderExists = exists,
            UnderGallery = gallery,
            AutoDetectWouldBeGreen = exists && gallery,
            RecorderPath = recorder,
            WatchPath = wanted,
            ProfileName = Path.GetFileName(Path.GetDirectoryName(basicIniPath) ?? ""),
            Summary = summary,
        };
    }

    /// <summary>
    /// The saved config root wins when its folder exists and inspects as Ready; in every other case
    /// a full detection runs.
    /// </summary>
    private DetectionResult ResolvePreferred()
    {
        var state = LoadState();
        if (!string.IsNullOrEmpty(state.ConfigRoot) && Directory.Exists(state.ConfigRoot))
        {
            var direct = Inspect(state.ConfigRoot);
            if (direct.Kind == DetectionKind.Ready)
            {
                return direct;
            }
        }
        return Detect();
    }

    /// <summary>
    /// Picks the encoder. An unknown GPU counts as NVIDIA when OBS itself
    /// offers NVENC; the NVENC test runs only when it would decide.
    /// </summary>
    private EncoderDecision DecideEncoder(ApplyRequest request)
    {
        var gpu = _gpu.Detect();
        // For example, an undetected GPU where OBS itself offers NVENC is treated as NVIDIA, so
        // the NVENC path is considered.
        if (gpu == GpuKind.Unknown &&
            EncoderPolicy.ObsNvencAvailable(_roots, request.RecorderExe, request.ConfigRoot))
        {
            gpu = GpuKind.Nvidia;
        }
        var decision = EncoderPolicy.Decide(request.Version, gpu);
        if (_preview || !decision.Write || !string.Equals(decision.Id, "nvenc", StringComparison.Ordinal))
        {
            return decision;
        }
        // The probe runs last, after the cheap checks.
        _lastProbe = _nvenc.Probe(request.RecorderExe);
        return EncoderPolicy.AfterProbe(decision, _lastProbe);
    }

    /// <summary>
    /// Tests NVENC and, when it fails and OBS is closed, switches the profile
    /// to x264.
    /// </summary>
    public EncoderCheck CheckEncoder(bool recorderRunning)
    {
        if (_preview)
        {
            return default;
        }
        var basic = BasicPath();
        var probe = _nvenc.Probe(ExePath());
        _lastProbe = probe;
        // The probe's encoder session count feeds the instant replay reading; an unknown result
        // counts as off.
        _instantReplayOn = ReadInstant(probe.EncoderSessions) ?? false;

        var switched = false;
        if (!probe.AllowsNvenc && ProfileUsesNvenc(basic))
        {
            if (!recorderRunning && basic != null)
            {
                switched = WriteX264Fallback(basic);
            }
            Log(switched
                ? "encoder: nvenc test failed, RecEncoder=x264 Preset=veryfast"
                : "encoder: nvenc test failed, OBS open, left the profile alone");
        }
        return new EncoderCheck(switched, null, _instantReplayOn);
    }

    /// <summary>
    /// The replay buffer state comes from the tail of the OBS log only while OBS runs; otherwise it
    /// is Unknown. The NVENC note comes from the last probe this instance ran.
    /// </summary>
    public ClipFace LookAtClips(bool recorderRunning, bool settled)
    {
        var log = ReplayWatch.ReadTail(RecorderConfig());
        var buffer = recorderRunning ? ReplayWatch.FromLog(log, settled) : ReplayBufferState.Unknown;
        return new ClipFace(buffer, _lastProbe.AllowsNvenc ? "" : "The NVENC test failed, so OBS records with x264.", _instantReplayOn);
    }

    // Without a probe, the signals are combined here.
    private bool? ReadInstant(int? sessions) =>
        _instantReplay != null
            ? _instantReplay.Read(sessions)
            : InstantReplaySignals.Combine(
                InstantReplaySignals.Read(_roots.LocalAppData),
                null, false, sessions);

    /// <summary>
    /// The saved profile path is used only if the file still exists; otherwise the detected one is
    /// returned, which may be null.
    /// </summary>
    private string? BasicPath()
    {
        var state = LoadState();
        if (!string.IsNullOrWhiteSpace(state.BasicIni) && File.Exists(state.BasicIni))
        {
            return state.BasicIni;
        }
        return Detect().BasicIniPath;
    }

    /// <summary>
    /// The saved exe wins if the file exists, then the first detected exe, and finally the saved
    /// value even when it points nowhere.
    /// </summary>
    private string? ExePath()
    {
        var state = LoadState();
        if (!string.IsNullOrWhiteSpace(state.LaunchExe) && File.Exists(state.LaunchExe))
        {
            return state.LaunchExe;
        }
        var found = Detect().LaunchExes;
        return found.Count > 0 ? found[0] : state.LaunchExe;
    }

    /// <summary>
    /// A profile uses NVENC when its Simple encoder is "nvenc", in any case, or its AdvOut encoder
    /// is exactly "obs_nvenc_h264_tex". A missing or unparsable profile counts as not using it.
    /// </summary>
    private static bool ProfileUsesNvenc(string? basic)
    {
        if (string.IsNullOrEmpty(basic) || !File.Exists(basic))
        {
            return false;
        }
        try
        {
            var doc = IniFiles.Load(basic);
            if (string.Equals(doc.Get("SimpleOutput", "RecEncoder"), "nvenc", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return string.Equals(doc.Get("AdvOut", "RecEncoder"), "obs_nvenc_h264_tex", StringComparison.Ordinal);
        }
        catch (IniFormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Switches the profile's NVENC encoders to x264 at the veryfast preset.
    /// </summary>
    private bool WriteX264Fallback(string basic)
    {
        // The Simple encoder and preset are always set; the stream encoder and AdvOut encoder
        // change only when they name NVENC. The file is saved atomically, and a failure is logged
        // and returns false.
        try
        {
            var doc = IniFiles.Load(basic);
            doc.Set("SimpleOutput", "RecEncoder", "x264");
            if (string.Equals(doc.Get("SimpleOutput", "StreamEncoder"), "nvenc", StringComparison.OrdinalIgnoreCase))
            {
                doc.Set("SimpleOutput", "StreamEncoder", "x264");
            }
            doc.Set("SimpleOutput", "Preset", "veryfast");
            if (string.Equals(doc.Get("AdvOut", "RecEncoder"), "obs_nvenc_h264_tex", StringComparison.Ordinal))
            {
                doc.Set("AdvOut", "RecEncoder", "obs_x264");
            }
            IniFiles.SaveAtomic(basic, doc);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or IniFormatException)
        {
            Log("encoder: could not switch to x264 (" + ex.Message + ")");
            return false;
        }
    }

    /// <summary>
    /// Writes one summary line per apply, for example "encoder: RecEncoder=x264 Preset=veryfast
    /// (nvenc test failed)". When nothing was written it logs "unchanged" with the decision's note.
    /// </summary>
    private void LogEncoder(EncoderDecision encoder, ClipChoices clip, bool sameAsStream, string? advancedId)
    {
        if (!encoder.Write || encoder.Id == null)
        {
            Log("encoder: unchanged. " + encoder.Note);
            return;
        }
        var note = "encoder: RecEncoder=" + encoder.Id;
        if (encoder.WritePreset)
        {
            note += " NVENCPreset2=" + clip.NvencPreset;
        }
        if (encoder.WriteX264Preset)
        {
            note += " Preset=veryfast";
        }
        if (encoder.FellBack)
        {
            note += " (nvenc test failed)";
        }
        if (sameAsStream)
        {
            note += " StreamEncoder=" + encoder.Id;
        }
        if (advancedId != null)
        {
            note += " AdvOut RecEncoder=" + advancedId;
        }
        Log(note);
    }

    /// <summary>
    /// Checks the reloaded profile against what Apply wrote, computing the expected values the same
    /// way. The first mismatch throws InvalidOperationException, whose message Apply's catch puts
    /// in its failure text after restoring the backup.
    /// </summary>
    private static void Verify(IniDocument doc, string path, EncoderDecision encoder, ClipChoices clip, string replayJson,
                                 bool sameAsStream, string? advancedId,
                                 bool precise, string encoderFile)
    {
        var mode = precise ? "Advanced" : "Simple";
        if (!string.Equals(doc.Get("Output", "Mode"), mode, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Output mode was not " + mode + " after the write.");
        }
        if (precise)
        {
            var time = ReplayBudget.WrittenSeconds(clip.ReplaySeconds).ToString(CultureInfo.InvariantCulture);
            var size = ReplayBudget.Megabytes(clip.ReplaySeconds, clip.CanvasWidth, clip.CanvasHeight, clip.Fps)
                .ToString(CultureInfo.InvariantCulture);
            if (doc.Get("AdvOut", "RecRBTime") != time || doc.Get("AdvOut", "RecRBSize") != size)
            {
                throw new InvalidOperationException("Advanced replay length did not match after the write.");
            }
            // The old fixed values must not survive the write.
            if (doc.Get("AdvOut", "RecRBTime") == "302" || doc.Get("AdvOut", "RecRBSize") == "2560")
            {
                throw new InvalidOperationException("Advanced replay still has the stale length.");
            }
            if (!PathRules.Same(doc.Get("AdvOut", "RecFilePath"), path))
            {
                throw new InvalidOperationException("Advanced save folder did not match after the write.");
            }
            if (doc.Get("AdvOut", "RecTracks") != "1" || doc.Get("AdvOut", "TrackIndex") != "1")
            {
                throw new InvalidOperationException("Advanced audio track 1 was not saved.");
            }
            var geom = clip.CanvasWidth.ToString(CultureInfo.InvariantCulture) + "x" +
                       clip.CanvasHeight.ToString(CultureInfo.InvariantCulture);
            if (!string.Equals(doc.Get("AdvOut", "RecRescaleRes"), geom, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Advanced output size did not match.");
            }
            // The encoder options file must match too.
            if (!File.Exists(encoderFile) ||
                File.ReadAllText(encoderFile) != PreciseOutput.EncoderJson)
            {
                throw new InvalidOperationException("recordEncoder.json did not match.");
            }
        }
        // Folder paths are compared with PathRules.Same rather than as raw strings. Most other
        // values must match exactly; the mode, the container and the scale type ignore case.
        if (!PathRules.Same(doc.Get("SimpleOutput", "FilePath"), path))
        {
            throw new InvalidOperationException("Save folder did not match after the write.");
        }
        if (!ObsLocator.Bool(doc.Get("SimpleOutput", "RecRB"), false))
        {
            throw new InvalidOperationException("Replay was not on after the write.");
        }
        if (doc.Get("SimpleOutput", "RecRBTime") != ReplayBudget.WrittenSeconds(clip.ReplaySeconds).ToString(CultureInfo.InvariantCulture))
        {
            throw new InvalidOperationException("Replay length did not match after the write.");
        }
        var expectedSize = ReplayBudget.Megabytes(clip.ReplaySeconds, clip.CanvasWidth, clip.CanvasHeight, clip.Fps);
        if (doc.Get("SimpleOutput", "RecRBSize") != expectedSize.ToString(CultureInfo.InvariantCulture))
        {
            throw new InvalidOperationException("Replay memory did not match after the write.");
        }
        if (doc.Get("SimpleOutput", "RecRBPrefix") != "Replay")
        {
            throw new InvalidOperationException("Replay prefix did not match after the write.");
        }
        if (!string.Equals(doc.Get("SimpleOutput", "RecFormat2"), "mp4", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Container was not mp4 after the write.");
        }
        var fileFormat = doc.Get("Output", "FilenameFormatting");
        if (!string.IsNullOrEmpty(fileFormat) &&
            (fileFormat.Contains('/') || fileFormat.Contains('\\')))
        {
            throw new InvalidOperationException("Filename format still creates subfolders Testicle does not watch.");
        }
        if (doc.Get("SimpleOutput", "RecQuality") != clip.QualityToken)
        {
            throw new InvalidOperationException("Quality was not saved.");
        }
        // The frame-rate check mirrors the write: for 120 fps FPSType must be "1" with FPSInt
        // "120"; for 60 fps FPSType must be "0" with FPSCommon "60".
        if (clip.Fps == 120)
        {
            if (doc.Get("Video", "FPSType") != "1" || doc.Get("Video", "FPSInt") != "120")
            {
                throw new InvalidOperationException("Frame rate was not saved.");
            }
        }
        else if (doc.Get("Video", "FPSType") != "0" || doc.Get("Video", "FPSCommon") != clip.Fps.ToString(CultureInfo.InvariantCulture))
        {
            throw new InvalidOperationException("Frame rate was not saved.");
        }
        var cx = clip.CanvasWidth.ToString(CultureInfo.InvariantCulture);
        var cy = clip.CanvasHeight.ToString(CultureInfo.InvariantCulture);
        if (doc.Get("Video", "OutputCX") != cx || doc.Get("Video", "OutputCY") != cy)
        {
            throw new InvalidOperationException("Output size was not saved.");
        }
        if (!string.Equals(doc.Get("Video", "ScaleType"), "lanczos", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Scale type was not lanczos.");
        }
        if (encoder.Write && !string.Equals(doc.Get("SimpleOutput", "RecEncoder"), encoder.Id, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Encoder was not saved.");
        }
        if (encoder.Write && sameAsStream &&
            !string.Equals(doc.Get("SimpleOutput", "StreamEncoder"), encoder.Id, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Stream encoder was not saved.");
        }
        if (encoder.WritePreset && doc.Get("SimpleOutput", "NVENCPreset2") != clip.NvencPreset)
        {
            throw new InvalidOperationException("Encoder preset was not saved.");
        }
        if (encoder.WriteX264Preset && doc.Get("SimpleOutput", "Preset") != "veryfast")
        {
            throw new InvalidOperationException("x264 preset was not saved.");
        }
        if (advancedId != null &&
            !string.Equals(doc.Get("AdvOut", "RecEncoder"), advancedId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Advanced encoder was not saved.");
        }
        // The Save Replay value must be exactly the JSON Apply expected, whether that is the
        // merged value or the one read before the edits.
        if (!string.Equals(doc.Get("Hotkeys", "ReplayBuffer"), replayJson, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Save Replay did not match after the write.");
        }
    }

    /// <summary>
    /// Builds one text of the Hotkeys section without Save Replay, so comparing two strings detects
    /// any added, removed, reordered or edited hotkey. Lines without a key, such as blank or
    /// comment lines, are kept; only section header lines are dropped.
    /// </summary>
    private static string HotkeysExceptReplay(IniDocument doc)
    {
        var sb = new StringBuilder();
        foreach (var entry in doc.SectionEntries("Hotkeys"))
        {
            if (entry.Key == null)
            {
                var trimmed = entry.Raw.Trim();
                if (!trimmed.StartsWith('[') || !trimmed.EndsWith(']'))
                {
                    sb.Append(entry.Raw).Append('\n');
                }
                continue;
            }
            // For example "ReplayBuffer=..." is skipped whatever its case, while
            // "OBSBasic.StartRecording=..." is kept as "key=value".
            if (!entry.Key.Equals("ReplayBuffer", StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(entry.Key).Append('=').Append(entry.Value).Append('\n');
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns null for a missing path and for any load error, so Preview never fails just because
    /// it cannot read the hotkey.
    /// </summary>
    private static string? ReadReplayHotkey(string? basicIni)
    {
        if (string.IsNullOrEmpty(basicIni) || !File.Exists(basicIni))
        {
            return null;
        }
        try
        {
            return IniFiles.Load(basicIni).Get("Hotkeys", "ReplayBuffer");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Warnings come in a fixed order: the link note if given, then notes about the Videos folder,
    /// then each line from the conflict probe.
    /// </summary>
    private List<string> CollectWarnings(string? linkNote = null)
    {
        var warnings = new List<string>();
        if (!string.IsNullOrEmpty(linkNote))
        {
            warnings.Add(linkNote);
        }
        warnings.AddRange(PathRules.VideosWarnings(_roots.Videos, _roots.UserProfile));
        foreach (var line in _conflicts.Probe().Lines)
        {
            warnings.Add(line);
        }
        return warnings;
    }

    /// <summary>
    /// Adds the subfolder warning only when the profile can be read and reports subfolders; any
    /// read error is ignored.
    /// </summary>
    private static void TryAddSubdirWarning(string? basicIni, List<string> warnings)
    {
        if (string.IsNullOrEmpty(basicIni) || !File.Exists(basicIni))
        {
            return;
        }
        try
        {
            var snap = ObsLocator.ReadOutput(basicIni);
            if (snap.Subdirs)
            {
                warnings.Add("The filename format creates subfolders. Testicle watches the main folder, not those subfolders.");
            }
        }
        catch { }
    }

    /// <summary>
    /// Produces the sentence ending for the encoder line: " (preset veryfast)." for x264, the NVENC
    /// preset in brackets when one is written, and otherwise just ".".
    /// </summary>
    private static string EncoderPresetPhrase(EncoderDecision encoder, ClipChoices clip)
    {
        if (encoder.WriteX264Preset)
        {
            return " (preset veryfast).";
        }
        return encoder.WritePreset ? " (preset " + clip.NvencPreset + ")." : ".";
    }

    /// <summary>
    /// Builds the readable list of changes shared by Preview and Apply, using the same ReplayBudget
    /// numbers the profile receives.
    /// </summary>
    private static IReadOnlyList<string> Describe(string path, EncoderDecision encoder, ClipChoices clip,
                                                    ReplayHotkey.MergeResult merge, MicPttResult mic,
                                                    GameSceneResult recording, ChimeResult chime)
    {
        var lines = new List<string>
        {
            "Output mode: Simple, so recordings and replay share one folder.",
            "Replay buffer: " + clip.ReplaySeconds.ToString(CultureInfo.InvariantCulture) +
                " seconds chosen, RecRBTime=" + ReplayBudget.WrittenSeconds(clip.ReplaySeconds).ToString(CultureInfo.InvariantCulture) +
                ", up to " + ReplayBudget.Megabytes(clip.ReplaySeconds, clip.CanvasWidth, clip.CanvasHeight, clip.Fps).ToString(CultureInfo.InvariantCulture) + " MB.",
            "Save folder: " + path,
            "Container: mp4.",
            "Quality: " + clip.QualityToken + ".",
            "Frame rate: " + clip.Fps.ToString(CultureInfo.InvariantCulture) + ". Output: " +
                clip.CanvasWidth.ToString(CultureInfo.InvariantCulture) + "x" +
                clip.CanvasHeight.ToString(CultureInfo.InvariantCulture) +
                ". The base canvas is left as it is.",
            encoder.Write
                ? "Encoder: " + encoder.Id + EncoderPresetPhrase(encoder, clip)
                : "Encoder: left unchanged. " + encoder.Note,
            merge.Note,
            recording.Note,
            mic.Note,
            RadioPtt.Note(clip.RadioPtt, clip.RadioPttExtra),
            clip.StartReplayWhenOpened
                ? "When this app opens OBS, it passes --minimize-to-tray --startreplaybuffer."
                : "When this app opens OBS, it passes --minimize-to-tray.",
            clip.StartWithWindows
                ? "VelriFen Configurator is added to Windows startup when this finishes."
                : "VelriFen Configurator is not added to Windows startup.",
            clip.OpenWhenSetupFinishes
                ? "OBS opens when VelriFen Configurator finishes."
                : "OBS stays closed when VelriFen Configurator finishes.",
            clip.DisguiseCadence
                ? "OBS is tucked behind the music-player widget. Task Manager can still show OBS."
                : "OBS stays in its own window.",
            chime.Note,
        };
        return lines;
    }

    /// <summary>
    /// An error result leaves Path empty; callers check Error before using Path.
    /// </summary>
    private sealed class Resolved
    {
        public string Path { get; set; } = "";
        public string? Error { get; set; }
        public bool WasLink { get; set; }
        public string? Note { get; set; }
    }

    /// <summary>
    /// Turns the typed folder into a full, resolved path. A blank entry, a path GetFullPath
    /// rejects, or one that is not rooted each return an error instead.
    /// </summary>
    private static Resolved ResolveOutput(string requested)
    {
        if (string.IsNullOrWhiteSpace(requested))
        {
            return new Resolved { Error = "Choose a save folder." };
        }
        string full;
        try
        {
            full = Path.GetFullPath(requested.Trim());
        }
        catch
        {
            return new Resolved { Error = "That folder path is not valid." };
        }
        if (!Path.IsPathRooted(full))
        {
            return new Resolved { Error = "Use a full folder path." };
        }
        // A bare drive is mapped to a clip folder on that drive.
        var drive = PathRules.FolderForDrive(full);
        if (drive != null)
        {
            full = drive;
        }
        // The real path is used when the folder is a link, and WasLink and Note let callers warn
        // about it.
        var resolved = PathRules.PreferRealPath(full);
        return new Resolved { Path = resolved.Path, WasLink = resolved.WasLink, Note = resolved.Note };
    }

    /// <summary>
    /// Returns the clip choices with a save key and screenshot key FiveM does
    /// not already bind.
    /// </summary>
    public ClipChoices PreferSaveKey(ClipChoices choices, bool log = false)
    {
        // The FiveM binds are applied first and the screenshot key after, so the screenshot choice
        // sees the save key that was finally picked.
        var cfg = FiveMBinds.ReadCfg(_roots);
        var preferred = FiveMBinds.Prefer(choices, cfg);
        preferred = ScreenshotKeys.Prefer(preferred, cfg);
        // The save key swap is logged only when asked, when both bindings write, and when the
        // combination actually changed.
        if (log && choices.SaveReplay.Writes && preferred.SaveReplay.Writes &&
            !choices.SaveReplay.SameCombo(preferred.SaveReplay))
        {
            Log("save key: " + choices.SaveReplay.Label + " is bound in FiveM, using " +
                preferred.SaveReplay.Label + ".");
        }
        if (log && choices.ScreenshotEnabled && preferred.ScreenshotKey.Writes &&
            !choices.ScreenshotKey.SameCombo(preferred.ScreenshotKey))
        {
            Log("screenshot key: " + preferred.ScreenshotKey.Label + ".");
        }
        return preferred;
    }

    /// <summary>
    /// Defaults to true when the state file has no value.
    /// </summary>
    public bool TrimEnabled()
    {
        return LoadState().TrimToLength != false;
    }

    /// <summary>
    /// Defaults to on when the state file has no value.
    /// </summary>
    public bool ChimeEnabled() => LoadState().ChimeOnSave != false;

    /// <summary>
    /// Not guarded by preview mode, and a failed save throws to the caller.
    /// </summary>
    public void SetChime(bool on)
    {
        var state = LoadState();
        state.ChimeOnSave = on;
        SaveState(state);
    }

    /// <summary>
    /// Defaults to off: screenshots are opt-in.
    /// </summary>
    public bool ScreenshotEnabled() => LoadState().ScreenshotEnabled == true;

    /// <summary>
    /// Defaults to the shutter sound being on.
    /// </summary>
    public bool ShutterEnabled() => LoadState().ScreenshotShutter != false;

    /// <summary>
    /// Rebuilds a binding from the six stored screenshot fields; SaveBind below does the same for
    /// Save Replay.
    /// </summary>
    public KeyBind ScreenshotBind()
    {
        var state = LoadState();
        return KeyBind.FromStored(state.ScreenshotKey, state.ScreenshotShift,
            state.ScreenshotControl, state.ScreenshotAlt, state.ScreenshotCommand,
            state.ScreenshotLabel);
    }

    public KeyBind SaveBind()
    {
        var state = LoadState();
        return KeyBind.FromStored(state.SaveReplayKey, state.SaveReplayShift,
            state.SaveReplayControl, state.SaveReplayAlt, state.SaveReplayCommand,
            state.SaveReplayLabel);
    }

    /// <summary>
    /// What the caller has to do after the hotkey was held: nothing, or send
    /// the request to OBS when it is open. <see cref="Previous"/> is the
    /// binding to put back later.
    /// </summary>
    public readonly record struct SaveHold(bool SendToObs, string? RequestJson, string? Previous);

    /// <summary>
    /// Clears OBS's Save Replay hotkey so the app's own listener can take the
    /// key. Writes the profile directly when OBS is closed; otherwise returns
    /// the request to send.
    /// </summary>
    public SaveHold HoldSaveHotkey()
    {
        // With no save key to listen for, any binding held earlier is released, so choosing the
        // default gives OBS its own key back.
        if (_preview || !SaveBind().Writes)
        {
            if (!_preview && !SaveBind().Writes)
            {
                // Choosing the default puts the slot back.
                ReleaseSaveHotkey();
            }
            return default;
        }
        var basic = BasicPath();
        if (string.IsNullOrEmpty(basic) || !File.Exists(basic))
        {
            return default;
        }
        string? current;
        try
        {
            current = IniFiles.Load(basic).Get("Hotkeys", "ReplayBuffer");
        }
        catch (IniFormatException)
        {
            return default;
        }
        // When the plan has nothing to clear, the blocked marker is removed and nothing else
        // happens.
        var plan = SaveListener.Prepare(current);
        if (!plan.Clear || plan.Cleared == null)
        {
            ClearBlockedMarker();
            return default;
        }
        // With OBS closed the profile is written directly and the old binding remembered; an IO or
        // access failure sets the blocked marker so a later release leaves the profile alone.
        if (!_process.IsRecorderRunning())
        {
            try
            {
                SaveListener.WriteIni(basic, plan.Cleared);
                RememberBackup(plan.Previous ?? "");
                ClearBlockedMarker();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MarkSaveListenerBlocked();
            }
            return default;
        }
        // With OBS open the caller sends RequestJson itself and then calls RememberSaveCleared
        // with Previous.
        return new SaveHold(true, plan.RequestJson, plan.Previous);
    }

    /// <summary>
    /// Records the previous binding after OBS was cleared through a request
    /// rather than through the profile file.
    /// </summary>
    public void RememberSaveCleared(string previous)
    {
        RememberBackup(previous ?? "");
        ClearBlockedMarker();
    }

    /// <summary>
    /// Marks the held binding as blocked, so <see cref="ReleaseSaveHotkey"/>
    /// leaves it alone.
    /// </summary>
    public void MarkSaveListenerBlocked()
    {
        try
        {
            Directory.CreateDirectory(_roots.CompanionDir);
            // Only the marker's existence matters; its contents are never read.
            File.WriteAllText(Path.Combine(_roots.CompanionDir, "save-listener-blocked.txt"), "1");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Returns the request that puts OBS back, or null when nothing needs
    /// sending. Safe to call with nothing held.
    /// </summary>
    public string? ReleaseSaveHotkey()
    {
        var backup = Path.Combine(_roots.CompanionDir, "replay-save-backup.txt");
        // Nothing is released when no binding is held or when the hold is marked blocked.
        if (!File.Exists(backup) ||
            File.Exists(Path.Combine(_roots.CompanionDir, "save-listener-blocked.txt")))
        {
            return null;
        }
        string previous;
        try
        {
            previous = File.ReadAllText(backup);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        var basic = BasicPath();
        if (string.IsNullOrEmpty(basic) || !File.Exists(basic))
        {
            return null;
        }
        // OBS is open: it gets a request to restore the binding.
        if (_process.IsRecorderRunning())
        {
            return SaveListener.RestoreRequest(previous);
        }
        // OBS is closed, so the profile is written directly.
        try
        {
            // The backup file is deleted only after the profile write succeeds; an error leaves it
            // in place for a later attempt.
            SaveListener.WriteIni(basic, previous);
            File.Delete(backup);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or IniFormatException)
        {
            return null;
        }
        return null;
    }

    /// <summary>
    /// Drops the held binding once it has been put back.
    /// </summary>
    public void ForgetSaveBackup()
    {
        var backup = Path.Combine(_roots.CompanionDir, "replay-save-backup.txt");
        try
        {
            if (File.Exists(backup))
            {
                File.Delete(backup);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Exceptions are not caught here; HoldSaveHotkey catches IO and access errors and marks the
    /// hold blocked.
    /// </summary>
    private void RememberBackup(string previous)
    {
        Directory.CreateDirectory(_roots.CompanionDir);
        File.WriteAllText(Path.Combine(_roots.CompanionDir, "replay-save-backup.txt"), previous);
    }

    private void ClearBlockedMarker()
    {
        var marker = Path.Combine(_roots.CompanionDir, "save-listener-blocked.txt");
        try
        {
            if (File.Exists(marker))
            {
                File.Delete(marker);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Plans a screenshot at the saved canvas size, falling back to 1920 by 1080 when either side
    /// is missing or not positive. The folder depends on whether the game executable was found, and
    /// the time defaults to the service clock.
    /// </summary>
    public ScreenshotShot.Plan PlanScreenshot(DateTimeOffset? now = null)
    {
        var state = LoadState();
        var width = state.CanvasWidth is > 0 ? state.CanvasWidth.Value : 1920;
        var height = state.CanvasHeight is > 0 ? state.CanvasHeight.Value : 1080;
        var folder = ScreenshotShot.Folder(_roots.Videos, FiveMCapture.FindExe(_roots) != null);
        // The shot comes from the game's scene source.
        var source = GameScenes.ScreenshotSource(RecorderConfig());
        return ScreenshotShot.Build(source, folder, width, height, now ?? _clock(), null, "Replay");
    }

    /// <summary>
    /// Gathers every health signal into one snapshot and lets HealthCheck.Inspect judge it. Each
    /// read falls back to a neutral value instead of throwing.
    /// </summary>
    public HealthReport ReadHealth()
    {
        var state = LoadState();
        var choices = SavedClip.Read(state);
        var fiveMCfg = FiveMBinds.ReadCfg(_roots);
        var conflicts = _conflicts.Probe();
        var instantOn = conflicts.InstantReplaySuspected;
        // An injected instant replay probe overrides the conflict probe's guess, but only when it
        // returns a value.
        if (_instantReplay != null)
        {
            var signal = _instantReplay.Read(null);
            if (signal != null)
            {
                instantOn = signal.Value;
            }
        }
        var basicIni = BasicPath();
        string? outputPath = null;
        var outputKnown = false;
        bool underNvidia = false;
        // outputKnown is true only when the profile was read; a save path under the gallery sets
        // underNvidia.
        if (!string.IsNullOrEmpty(basicIni) && File.Exists(basicIni))
        {
            try
            {
                var snap = ObsLocator.ReadOutput(basicIni);
                outputPath = snap.RawPath;
                outputKnown = true;
                if (!string.IsNullOrWhiteSpace(outputPath))
                {
                    underNvidia = PathRules.IsUnderGallery(_roots.Videos, outputPath);
                }
            }
            catch { outputKnown = false; }
        }
        var saveKey = choices.SaveReplay;
        // bound means FiveM already uses the save key; fiveMFree means the key FiveM preference
        // would pick instead is not bound. Both need a readable fivem.cfg and a save key that
        // writes.
        var bound = fiveMCfg != null && saveKey.Writes && FiveMBinds.IsBound(fiveMCfg, saveKey.ObsKey);
        var fiveMFree = bound && FiveMBinds.Prefer(choices, fiveMCfg).SaveReplay.Writes &&
                        !FiveMBinds.IsBound(fiveMCfg!, FiveMBinds.Prefer(choices, fiveMCfg).SaveReplay.ObsKey);
        var recorderRunning = _process.IsRecorderRunning();
        var obsConfig = RecorderConfig();
        // The presence of a .sentinel file in the OBS config folder is what marks Safe Mode here.
        var safeMode = !string.IsNullOrEmpty(obsConfig) &&
                       File.Exists(Path.Combine(obsConfig, ".sentinel"));
        var discord = Path.Combine(_roots.AppData, "discord", "settings.json");
        // The discord settings file is read quietly, so a missing or locked file gives null.
        var discordText = File.Exists(discord) ? ReadQuiet(discord) : null;
        // With OBS closed the buffer counts as Off here, unlike LookAtClips, which reports
        // Unknown.
        var bufferState = recorderRunning
            ? ReplayWatch.FromLog(ReplayWatch.ReadTail(RecorderConfig()), settled: true)
            : ReplayBufferState.Off;
        bool? replayRunning = bufferState switch
        {
            ReplayBufferState.On => true,
            ReplayBufferState.Off => false,
            _ => null,
        };
        var snapshot = new HealthSnapshot
        {
            Now = _clock(),
            InstantReplayOn = instantOn,
            InstantReplayKnown = conflicts.InstantReplayKnown || instantOn,
            GameBarOn = conflicts.GameBarEnabled,
            GameBarHotkey = CaptureClash.GameBarHotkey(null),
            DiscordClipsOn = CaptureClash.DiscordClipsLookOn(discordText),
            DiscordHotkey = CaptureClash.DiscordHotkey(discordText),
            SaveKeyLabel = saveKey.Writes ? saveKey.Label : null,
            SaveKeyToken = saveKey.Writes ? saveKey.ObsKey : null,
            SaveKeyBoundInFiveM = bound,
            SaveKeyHasFreeAlternative = fiveMFree,
            ObsRunning = recorderRunning,
            SafeModeSentinel = safeMode,
            ReplayRunning = replayRunning,
            ChosenSeconds = choices.ReplaySeconds,
            FreeBytes = FreeBytes(outputKnown && !string.IsNullOrWhiteSpace(outputPath)
                ? outputPath : SuggestedClipFolder()),
            FocusMuteFeatureOn = false,
            FocusMuteSettingOn = null,
            FiveMRunning = _games?.IsFiveMRunning() ?? false,
            OutputKnown = outputKnown,
            OutputUnderNvidia = underNvidia,
            OutputPath = outputPath,
            ObsHertz = ReadObsHertz(basicIni),
            Audio = ReadAudio(RecorderConfig()),
            SaveListenerBlocked = File.Exists(Path.Combine(_roots.CompanionDir,
                "save-listener-blocked.txt")),
            Stability = BuildStability(recorderRunning, state),
        };
        return HealthCheck.Inspect(snapshot);
    }

    /// <summary>
    /// True when OBS is open and a crash file is newer than this OBS process.
    /// </summary>
    public bool RequestsBlocked()
    {
        if (_preview || !_process.IsRecorderRunning())
        {
            return false;
        }
        // Crash files are scanned relative to the clock; with no runtime injected the process
        // start time is null and FreshCrash decides from that.
        var scan = ObsStability.ScanCrashes(RecorderConfig(), _clock());
        return ObsStability.FreshCrash(scan.NewestUtc, _runtime?.StartedUtc());
    }

    /// <summary>
    /// The recorder's launch arguments, with the saved skip-plugins choice
    /// applied.
    /// </summary>
    public string LaunchArguments(bool startReplayBuffer) =>
        LaunchPlan.Arguments(startReplayBuffer, LoadState().SkipThirdPartyPlugins);

    /// <summary>
    /// Rematches the game window only with OBS closed and outside preview mode; an empty note
    /// becomes the default message.
    /// </summary>
    public string RematchGame()
    {
        if (_preview)
        {
            return "Preview only. The game window was not changed.";
        }
        if (_process.IsRecorderRunning())
        {
            return "OBS is open, so the game window was not changed.";
        }
        var result = GameScenes.Rematch(RecorderConfig(), FiveMCapture.FindExe(_roots));
        if (!string.IsNullOrEmpty(result.Note))
        {
            Log("rematch: " + result.Note);
        }
        return result.Note.Length > 0 ? result.Note : "The game window was not changed.";
    }

    /// <summary>
    /// Whether the recording source is matched to the game window.
    /// </summary>
    public bool GameWindowIsMatched() =>
        GameWindowMatch.Matched(GameScenes.Inspect(RecorderConfig()));

    /// <summary>
    /// Runs the fix named by a health check id and returns the text to show. The value "launch" is
    /// not a message: it tells the caller to start or restart OBS itself.
    /// </summary>
    public string ApplyHealthFix(string fixId)
    {
        switch (fixId)
        {
            case "focus-mute":
                return "FiveM tab-out mute is left alone.";
            case "clear-safe-mode":
            {
                // The Safe Mode file is moved aside, with a name based on the clock, only while
                // OBS is closed.
                if (_process.IsRecorderRunning())
                {
                    return "OBS is open, so the Safe Mode file was left in place.";
                }
                var cfg = RecorderConfig();
                if (string.IsNullOrEmpty(cfg))
                {
                    return "OBS config was not found.";
                }
                var moved = ObsSentinel.MoveAside(cfg, _clock());
                return moved != null ? "Moved the Safe Mode file aside." : "No Safe Mode file was found.";
            }
            case "retarget-save-key":
            {
                if (_process.IsRecorderRunning())
                {
                    return "OBS is open, so the save key was not changed.";
                }
                // Both the profile and fivem.cfg must be found; IO, access and parse errors come
                // back as a message.
                var basic = BasicPath();
                var cfg = FiveMBinds.ReadCfg(_roots);
                if (string.IsNullOrEmpty(basic) || cfg == null)
                {
                    return "The profile or fivem.cfg was not found.";
                }
                string message;
                try { message = HealthFixes.RetargetSaveKey(basic, SavedClip.Read(LoadState()), cfg); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or IniFormatException)
                {
                    return "The save key was not changed (" + ex.Message + ").";
                }
                Log("health: " + message);
                return message;
            }
            case "point-nvidia-folder":
            {
                if (_process.IsRecorderRunning())
                {
                    return "OBS is open, so the save folder was not changed.";
                }
                var basic = BasicPath();
                if (string.IsNullOrEmpty(basic))
                {
                    return "The profile was not found.";
                }
                // The suggested clip folder is created before the profile is pointed at it.
                var folder = SuggestedClipFolder();
                string got;
                try
                {
                    Directory.CreateDirectory(folder);
                    got = HealthFixes.PointAtNvidia(basic, folder);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or IniFormatException)
                {
                    return "The save folder was not changed (" + ex.Message + ").";
                }
                Log("health: save folder " + got);
                return "Save folder is now " + folder + ".";
            }
            case "start-replay" or "restart-hung" or "start-obs":
                return "launch";
            // These three ids share one path: OBS closed, no clip being trimmed or stamped, then
            // PinAudio, whose null result means nothing needed changing.
            case "pin-audio-devices" or "device-timing-off" or "repin-audio":
                if (_process.IsRecorderRunning())
                {
                    return "OBS is open, so audio settings were not changed.";
                }
                if (!ClipWork.WaitUntilIdle())
                {
                    return "A clip is still being trimmed or stamped. Wait for that to finish, then try again.";
                }
                return PinAudio(RecorderConfig())
                    ?? "Audio devices were already pinned, and output captures were not using device timestamps.";
            case "skip-third-party-plugins":
            {
                var state = LoadState();
                // Only the choice is stored; LaunchArguments picks it up the next time OBS is
                // started.
                state.SkipThirdPartyPlugins = true;
                try { SaveState(state); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return "The skip-plugins choice could not be saved (" + ex.Message + ").";
                }
                Log("health: next OBS start skips third-party plugins");
                return "The next OBS start uses --only-bundled-plugins. Restart OBS to apply it. "
                       + "obs-websocket and clip-chime.lua are checked on the next health pass.";
            }
            case "rematch-game":
                return RematchGame();
            default:
                return "That check does not have a fix.";
        }
    }

    /// <summary>
    /// Returns null on any read error instead of throwing.
    /// </summary>
    private static string? ReadQuiet(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Pins the game scene's audio sources to the devices in use right now and
    /// turns device timestamps off. Returns a note when something changed.
    /// </summary>
    private string? PinAudio(string? configRoot)
    {
        // No readable game scene means nothing to pin.
        if (!GameScenes.TryRead(configRoot, out var scene, out var file))
        {
            return null;
        }
        IReadOnlyList<AudioEndpoint> devices = Array.Empty<AudioEndpoint>();
        var listed = false;
        // A missing endpoint service or a listing failure leaves no device list; the default ids
        // and the known-id set then stay null for AudioPin.Edit.
        try { listed = _endpoints?.TryList(out devices) ?? false; }
        catch { listed = false; devices = Array.Empty<AudioEndpoint>(); }
        string? microphoneNow = null;
        string? deviceNow = null;
        IReadOnlySet<string>? known = null;
        if (listed)
        {
            microphoneNow = AudioPin.DefaultId(devices, true);
            deviceNow = AudioPin.DefaultId(devices, false);
            // Device ids are compared ignoring case.
            known = new HashSet<string>(devices.Select(device => device.Id), StringComparer.OrdinalIgnoreCase);
        }
        var result = AudioPin.Edit(scene, microphoneNow, deviceNow, known);
        if (!result.Changed)
        {
            return null;
        }
        // The scene is saved only when the edit changed it; IO and access errors come back as a
        // note instead of the edit's own note.
        try
        {
            GameScenes.Save(file!, scene!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "Audio devices were not pinned (" + ex.Message + ").";
        }
        return result.Note;
    }

    /// <summary>
    /// Collects crash, log, plugin and audio signals for the health report.
    /// </summary>
    private StabilitySnapshot BuildStability(bool obsRunning, CompanionState state)
    {
        var config = RecorderConfig();
        var now = _clock();
        var crashes = ObsStability.ScanCrashes(config, now);
        var logScan = ObsStability.ScanLog(config);
        var started = _runtime?.StartedUtc();
        // Treated as answering when OBS is closed or no runtime is injected, so those cases never
        // count as hung.
        var websocketAndLogged = !obsRunning || (_runtime?.Ping(config) ?? true);
        var hung = ObsStability.Hung(obsRunning, crashes.NewestUtc, started,
            logScan.WrittenUtc, now, websocketAndLogged);
        var detail = "";
        // The reason for a hang is chosen in order: a crash newer than the process, then no
        // websocket answer, then a stale log.
        if (hung)
        {
            if (ObsStability.FreshCrash(crashes.NewestUtc, started))
            {
                detail = "A crash file is newer than this OBS process. Restart kills it and opens OBS again with the replay buffer.";
            }
            else if (!websocketAndLogged)
            {
                detail = "OBS did not answer on the websocket. Restart kills it and opens OBS again with the replay buffer.";
            }
            else
            {
                detail = "The OBS log has not changed for more than 3 minutes. Restart kills it and opens OBS again with the replay buffer.";
            }
        }
        var lag = ObsStability.Lag(logScan.Text);
        var pluginDir = ObsStability.PluginDirectory(state.LaunchExe);
        var third = ObsStability.ThirdParty(ObsStability.PluginFiles(pluginDir));
        var skip = state.SkipThirdPartyPlugins;
        // The scene file and the device list feed the audio review.
        IReadOnlyList<AudioEndpoint> devices = Array.Empty<AudioEndpoint>();
        var listed = false;
        // The device list is read the same tolerant way as in PinAudio.
        try { listed = _endpoints?.TryList(out devices) ?? false; }
        catch { listed = false; devices = Array.Empty<AudioEndpoint>(); }
        string? sceneText = null;
        var scenePath = MicPtt.ScenePath(config);
        if (!string.IsNullOrEmpty(scenePath) && File.Exists(scenePath))
        {
            try { sceneText = File.ReadAllText(scenePath); }
            catch { sceneText = null; }
        }
        var audioReview = AudioPin.Review(sceneText, listed, devices);

        return new StabilitySnapshot
        {
            Hung = hung,
            HungDetail = detail,
            ObsProcessCount = _runtime?.ProcessCount() ?? 0,
            ForeignPort = _runtime?.ForeignPort(ObsStability.WebSocketPort) ?? false,
            AudioCrashes = crashes.Audio,
            PluginCrashes = crashes.Plugin,
            OtherCrashes = crashes.Other,
            ObsVersion = logScan.Version,
            LaunchArgs = logScan.Arguments,
            ThirdPartyPlugins = third.Count == 0 ? null : string.Join(", ", third),
            OutputOffRate = audioReview.OutputOffRate,
            OutputRateDetail = audioReview.OutputDetail,
            Mic16k = audioReview.Mic16k,
            AudioDefault = audioReview.UsesDefault,
            DeviceMissing = audioReview.DeviceMissing,
            MissingDevice = audioReview.MissingDetail,
            DeviceTimingOn = audioReview.DeviceTimingOn,
            LagLines = lag.Lines,
            LogHours = lag.Hours,
            Windows10AppAudio = (_runtime?.IsWindows10() ?? false) && audioReview.AppAudio,
            GameWindowKnown = !string.IsNullOrEmpty(config) && Directory.Exists(config),
            GameWindowMatched = GameWindowMatch.Matched(GameScenes.Inspect(config)),
            SkipThirdPartyPlugins = skip,
            WebsocketPresent = !skip || ObsStability.WebsocketDllPresent(pluginDir),
            ChimePresent = !skip || File.Exists(Path.Combine(_roots.CompanionDir, "chime", "clip-chime.lua")),
        };
    }

    /// <summary>
    /// Uses the profile's Audio.SampleRate when it parses as a positive integer; anything else,
    /// including a read error, gives the OBS default.
    /// </summary>
    private int ReadObsHertz(string? basicIni)
    {
        if (string.IsNullOrEmpty(basicIni) || !File.Exists(basicIni))
        {
            return AudioRates.ObsDefaultHertz;
        }
        try
        {
            var doc = IniFiles.Load(basicIni);
            if (int.TryParse(doc.Get("Audio", "SampleRate"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var hz) && hz > 0)
            {
                return hz;
            }
        }
        catch { }
        return AudioRates.ObsDefaultHertz;
    }

    private List<AudioRateReading> ReadAudio(string? configRoot)
    {
        var readings = new List<AudioRateReading>();
        // No scene file means nothing to read.
        var path = MicPtt.ScenePath(configRoot);
        if (path == null || !File.Exists(path))
        {
            return readings;
        }
        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch
        {
            return readings;
        }
        foreach (var source in AudioRates.FromScene(text))
        {
            int? actual = null;
            try
            {
                actual = _audio?.MixHertz(source.DeviceId);
            }
            catch { actual = null; }
            readings.Add(new AudioRateReading(source.Name, actual));
        }
        return readings;
    }

    /// <summary>
    /// A blank path measures the current directory's drive; any error, including a path with no
    /// root, gives null.
    /// </summary>
    private static long? FreeBytes(string? path)
    {
        try
        {
            var full = Path.GetFullPath(string.IsNullOrWhiteSpace(path) ? "." : path);
            var root = Path.GetPathRoot(full);
            if (string.IsNullOrEmpty(root))
            {
                return null;
            }
            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Falls back to 120 seconds when no positive replay length is saved.
    /// </summary>
    public int TrimTargetSeconds()
    {
        var state = LoadState();
        return state.ReplaySeconds is > 0 ? state.ReplaySeconds.Value : 120;
    }

    public void Note(string message) => Log(message);

    /// <summary>
    /// Appends one line per message, stamped with the clock in round-trip "o" format, to setup.log
    /// in UTF-8 without a byte order mark. It does nothing in preview mode, and any write error is
    /// ignored.
    /// </summary>
    private void Log(string message)
    {
        if (_preview)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(_roots.CompanionDir);
            File.AppendAllText(
                Path.Combine(_roots.CompanionDir, "setup.log"),
                _clock().ToString("o", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine,
                new UTF8Encoding(false));
        }
        catch
        {
        }
    }

    private readonly SetupRoots _roots;
    private readonly IProcessGate _process;
    private readonly IGpuProbe _gpu;
    private readonly IConflictProbe _conflicts;
    private readonly Func<DateTimeOffset> _clock;
    private readonly ObsLocator _locator;
    private readonly BackupStore _backups;
    private readonly IRecorderStartup? _startup;
    private readonly ICadenceLook? _cadence;
    private readonly INvencProbe _nvenc;
    private readonly IInstantReplayProbe? _instantReplay;
    private readonly ILicenseApi _licenses;
    private readonly IGameGate? _games;
    private readonly IAudioRateProbe? _audio;
    private readonly IAudioEndpoints? _endpoints;
    private readonly IObsRuntime? _runtime;
    private readonly bool _preview;

    /// <summary>
    /// Once the license has been checked in this process, the cached result is
    /// returned unless the license file's token changed.
    /// </summary>
    private LicenseSnapshot? _licenseCached;
    private string? _licenseToken;
    private bool _licenseChecked;
    /// <summary>
    /// NotRun until a probe runs; DecideEncoder and CheckEncoder replace it and LookAtClips reads
    /// it.
    /// </summary>
    private NvencOutcome _lastProbe = NvencOutcome.NotRun();
    /// <summary>
    /// Set by CheckEncoder and reported by LookAtClips, so it stays false until the first encoder
    /// check.
    /// </summary>
    private bool _instantReplayOn;
    private bool _dockOpenLogged;

    /// <summary>
    /// state.json is written indented with camelCase names and read back ignoring case.
    /// </summary>
    private static readonly JsonSerializerOptions StateJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };
}

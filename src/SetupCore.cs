using System;
using System.Collections.Generic;

namespace VelriFen.Setup.Core;

/// <summary>
/// The friend's saved clip choices read back from the companion state — what "before" looks like,
/// and what gets restored on removal/rerun.
/// </summary>
public static class SavedClip
{
    /// <summary>
    /// Rebuilds the choices from stored state, replacing missing or out-of-range values with
    /// defaults so the result is always complete.
    /// </summary>
    public static ClipChoices Read(CompanionState state)
    {
        // If the friend had no usable Save Replay key on file, the proper default is our own F12
        // rather than nothing at all.
        var save = KeyBind.FromStored(state.SaveReplayKey, state.SaveReplayShift, state.SaveReplayControl,
                                      state.SaveReplayAlt, state.SaveReplayCommand, state.SaveReplayLabel);
        if (!save.Writes) save = KeyBind.F12;

        // A null or unlisted frame rate becomes 60.
        int fps = state.Fps is 30 or 60 or 120 ? state.Fps.Value : 60;
        // Only lengths that appear in ClipLength.Options are kept, so LabelFor always finds a row;
        // null or anything else, such as 90, becomes 120.
        int replaySeconds = state.ReplaySeconds is 30 or 60 or 120 or 180 or 300
            ? state.ReplaySeconds.Value : 120;
        // Both dimensions must be stored before the canvas is used; if only one is present,
        // 1920x1080 stands.
        int w = 1920, h = 1080;
        if (state.CanvasWidth is int cw && state.CanvasHeight is int ch)
        {
            (w, h) = ClipCanvas.OutputSize(cw, ch);
        }

        // The second Save Replay key.
        var extraSave = KeyBind.FromStored(state.SaveReplayExtraKey, state.SaveReplayExtraShift, state.SaveReplayExtraControl,
                                           state.SaveReplayExtraAlt, state.SaveReplayExtraCommand, state.SaveReplayExtraLabel);

        // Unlike Save Replay, the push-to-talk binds get no fallback, so a bind that doesn't write
        // stays as it is.
        var mic = KeyBind.FromStored(state.MicPttKey, state.MicPttShift, state.MicPttControl,
                                     state.MicPttAlt, state.MicPttCommand, state.MicPttLabel);
        // The second Mic PTT key.
        var extraMic = KeyBind.FromStored(state.MicPttExtraKey, state.MicPttExtraShift, state.MicPttExtraControl,
                                          state.MicPttExtraAlt, state.MicPttExtraCommand, state.MicPttExtraLabel);
        var radio = KeyBind.FromStored(state.RadioPttKey, state.RadioPttShift, state.RadioPttControl,
                                       state.RadioPttAlt, state.RadioPttCommand, state.RadioPttLabel);
        // The second Radio PTT key.
        var extraRadio = KeyBind.FromStored(state.RadioPttExtraKey, state.RadioPttExtraShift, state.RadioPttExtraControl,
                                            state.RadioPttExtraAlt, state.RadioPttExtraCommand, state.RadioPttExtraLabel);

        // A stored frame rate or Save Replay key marks an earlier run. The raw key is checked, not
        // the F12 fallback. Without either, both opening options default to on.
        bool haveState = state.Fps is not null || !string.IsNullOrEmpty(state.SaveReplayKey);

        // A null nullable flag compared with != false counts as on; compared with == true it
        // counts as off. ScreenshotShutter is therefore on when unset.
        return new ClipChoices
        {
            SaveReplay = save,
            SaveReplayExtra = extraSave,
            // Save Replay always takes a bind — ours, or the friend's re-bound.
            ReplaceExistingSaveReplay = true,
            Fps = fps,
            ReplaySeconds = replaySeconds,
            CanvasWidth = w,
            CanvasHeight = h,
            MicPtt = mic,
            MicPttExtra = extraMic,
            ReplaceExistingMicPtt = mic.Writes,
            RadioPtt = radio,
            RadioPttExtra = extraRadio,
            DisguiseCadence = state.DisguiseCadence,

            ChimeOnSave = state.ChimeOnSave != false,    // on unless the friend turned it off
            TrimToLength = state.TrimToLength != false,  // on unless the friend turned it off
            FixFocusMute = false,                        // off by default — stays out until the friend opts in
            PreciseKeyframes = state.PreciseKeyframes == true,   // off by default — and a partial re-apply mustn't drop the friend's choice
            ScreenshotEnabled = state.ScreenshotEnabled == true,  // and mustn't start capturing on one they never made
            ScreenshotKey = KeyBind.FromStored(state.ScreenshotKey, state.ScreenshotShift, state.ScreenshotControl,
                                               state.ScreenshotAlt, state.ScreenshotCommand, state.ScreenshotLabel),
            ScreenshotShutter = state.ScreenshotShutter != false,

            StartReplayWhenOpened = haveState ? state.ReplayBufferOnOpen : true,
            OpenWhenSetupFinishes = haveState ? state.OpenWhenSetupFinishes : true,
            StartWithWindows = state.LaunchWithWindows,
        };
    }

    /// <summary>Where the friend's clips live before we take over — OBS's recording folder when it's
    /// below the videos gallery but not the gallery root itself, else the suggested default.</summary>
    public static string Folder(string? obsRecordPath, string videos, string suggested)
    {
        // A null, empty or whitespace OBS path goes straight to the suggested folder.
        if (!string.IsNullOrWhiteSpace(obsRecordPath))
        {
            try
            {
                // Any exception while resolving or checking the path falls back to the suggested
                // folder.
                string folder = PathRules.PreferRealPath(obsRecordPath!).Path;
                // The gallery root itself is rejected even though it counts as under the gallery;
                // only a subfolder is kept.
                if (!PathRules.IsGalleryRoot(videos, folder) && PathRules.IsUnderGallery(videos, folder))
                {
                    return folder;
                }
            }
            catch
            {
                // Unresolvable — fall through to the default
            }
        }

        return suggested;
    }
}

/// <summary>What the clipping-path reconciliation — run at the start of every apply and on every
/// Repair ("Make it work") — did with the saved-clip path.</summary>
public sealed class ChimePathStatus
{
    /// <summary>We push OBS onto a path we own, and this pass had to (re)point it: first set-up, a
    /// folder change, or a self-heal.</summary>
    public bool NeedsRepair { get; init; }
    /// <summary>It had gone wrong — deleted out from under OBS or edited back to GeForce — and this
    /// pass put it right. That is what Repair reports: "We've had to repair:" is about things that
    /// had broken.</summary>
    public bool Repaired { get; init; }
    /// <summary>OBS isn't running, so there's no reading the live path and nothing to fix. If there's
    /// an installed path on file, the caller relaunches and retries after a beat; otherwise there's
    /// nothing to reconcile against — the first save happens at their next launch.</summary>
    public bool WaitingOnObs { get; init; }
    /// <summary>
    /// The log is empty by default, never null.
    /// </summary>
    public IReadOnlyList<string> Log { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Clear is one shared instance with every flag false, zero scenes and an empty log; its
    /// properties are init-only, so callers can't change it.
    /// </summary>
    public static readonly ChimePathStatus Clear = new();

    /// <summary>Someone else's <c>on_file_split</c> left running — a leftover build from before the
    /// rebrand, or the friend's own script that's part of how they save clips. It doesn't point the
    /// clipping folder anywhere of its own, so our pass no longer touches it; we only speak up.</summary>
    public bool CompatibilityLeft { get; init; }

    /// <summary>How many scenes carry our clip-saving marker — the number the card shows, read from
    /// OBS rather than counted by us.</summary>
    public int Scenes { get; init; }
}

/// <summary>What registering a friend's sound as the save replay chime did.</summary>
public sealed class ChimeResult
{
    public bool Registered { get; init; }
    public bool UsedNvidia { get; init; }
    public string? Warning { get; init; }   // plain paste-ready text, or null
    public string Note { get; init; } = "";
    public IReadOnlyList<string> Log { get; init; } = Array.Empty<string>();
    public string? SoundPath { get; init; }
}

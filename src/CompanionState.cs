/*
 * Settings the companion keeps between runs, shaped for System.Text.Json. Nullable flags record
 * whether a choice was ever made, and computed properties turn them into effective on or off
 * values. Each hotkey is stored as a key name, four modifier flags and a display label, and
 * several actions have both a main and an extra binding.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelriFen.Setup.Core;

public sealed class CompanionState
{
    /// <summary>
    /// Is false only when a choice was made and that choice was an explicit false: Chosen true with
    /// StartWithWindows false gives false, while Chosen null or false, or StartWithWindows null or
    /// true, all give true.
    /// </summary>
    public bool LaunchWithWindows =>
        StartWithWindowsChosen != true || StartWithWindows != false;

    public bool SetupCompleted { get; set; }

    // Old files omit StartReplayWhenOpened, which enables replay.
    public bool ReplayBufferOnOpen { get => StartReplayWhenOpened != false; }

    public string? LaunchExe { get; set; }

    public string? ConfigRoot { get; set; }

    public string? BasicIni { get; set; }

    public string? LastBackupId { get; set; }

    public string? LastOutputPath { get; set; }

    /// <summary>
    /// Null and true both come out as on through ReplayBufferOnOpen; only an explicit false turns
    /// replay off when the app opens.
    /// </summary>
    public bool? StartReplayWhenOpened { get; set; }

    public bool? StartWithWindows { get; set; }

    /// <summary>
    /// Left out of the written JSON while null, so a file saved before any choice carries no such
    /// key and reads back as null, which LaunchWithWindows treats as launch.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? StartWithWindowsChosen { get; set; }

    public bool OpenWhenSetupFinishes { get; set; }

    public string? SaveReplayKey { get; set; }
    public bool SaveReplayShift { get; set; }
    public bool SaveReplayControl { get; set; }
    public bool SaveReplayAlt { get; set; }
    public bool SaveReplayCommand { get; set; }
    public string? SaveReplayLabel { get; set; }

    public string? ScreenshotKey { get; set; }
    public bool ScreenshotShift { get; set; }
    public bool ScreenshotControl { get; set; }
    public bool ScreenshotAlt { get; set; }
    public bool ScreenshotCommand { get; set; }
    public string? ScreenshotLabel { get; set; }

    public string? RadioPttKey { get; set; }
    public bool RadioPttShift { get; set; }
    public bool RadioPttControl { get; set; }
    public bool RadioPttAlt { get; set; }
    public bool RadioPttCommand { get; set; }
    public string? RadioPttLabel { get; set; }

    public string? RadioPttExtraKey { get; set; }
    public bool RadioPttExtraShift { get; set; }
    public bool RadioPttExtraControl { get; set; }
    public bool RadioPttExtraAlt { get; set; }
    public bool RadioPttExtraCommand { get; set; }
    public string? RadioPttExtraLabel { get; set; }

    public string? SaveReplayExtraKey { get; set; }
    public bool SaveReplayExtraShift { get; set; }
    public bool SaveReplayExtraControl { get; set; }
    public bool SaveReplayExtraAlt { get; set; }
    public bool SaveReplayExtraCommand { get; set; }
    public string? SaveReplayExtraLabel { get; set; }

    /// <summary>
    /// Null means no value has been stored; nothing here checks that the numbers are in range.
    /// </summary>
    public int? Fps { get; set; }
    public int? CanvasWidth { get; set; }
    public int? CanvasHeight { get; set; }
    public int? ReplaySeconds { get; set; }

    public string? MicPttKey { get; set; }
    public bool MicPttShift { get; set; }
    public bool MicPttControl { get; set; }
    public bool MicPttAlt { get; set; }
    public bool MicPttCommand { get; set; }
    public string? MicPttLabel { get; set; }

    public string? MicPttExtraKey { get; set; }
    public bool MicPttExtraShift { get; set; }
    public bool MicPttExtraControl { get; set; }
    public bool MicPttExtraAlt { get; set; }
    public bool MicPttExtraCommand { get; set; }
    public string? MicPttExtraLabel { get; set; }

    public bool DisguiseCadence { get; set; }

    public bool? ScreenshotEnabled { get; set; }

    public bool FocusMutePending { get; set; }
    public bool? ScreenshotShutter { get; set; }

    public bool SkipThirdPartyPlugins { get; set; }

    public bool? ChimeOnSave { get; set; }

    public bool? TrimToLength { get; set; }

    public bool? FixFocusMute { get; set; }

    public bool? PreciseKeyframes { get; set; }
}

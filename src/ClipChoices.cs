using System;

namespace VelriFen.Setup.Core;

/// <summary>
/// The quality, length, keys and options the player chose for clips.
/// </summary>
public sealed class ClipChoices
{
    /// <summary>
    /// The canonical form of Medium. UiLabel shows it as "Medium", and FastDefaults and
    /// WithoutMoreEdits fall back to it.
    /// </summary>
    public const string DefaultQuality = "Small";
    public const int DefaultFps = 60;

    /// <summary>
    /// Stored as given, so it may be any alias ClipQuality.Canonical accepts. Compare through
    /// Canonical, never directly.
    /// </summary>
    public string Quality { get; init; } = DefaultQuality;

    /// <summary>
    /// Frame rate for the replay: 30, 60 or 120. Default is 60.
    /// </summary>
    public int Fps { get; init; } = DefaultFps;
    /// <summary>
    /// Validate accepts only 30, 60, 120, 180 or 300.
    /// </summary>
    public int ReplaySeconds { get; init; } = 120;
    /// <summary>
    /// ForOutput may replace the canvas size with ClipCanvas.OutputSize before the recorder sees
    /// it.
    /// </summary>
    public int CanvasWidth { get; init; } = 1920;
    public int CanvasHeight { get; init; } = 1080;

    public KeyBind SaveReplay { get; init; } = KeyBind.F12;
    public KeyBind SaveReplayExtra { get; init; } = KeyBind.Unset;
    public bool ReplaceExistingSaveReplay { get; init; }
    public KeyBind MicPtt { get; init; } = KeyBind.Unset;
    public KeyBind MicPttExtra { get; init; } = KeyBind.Unset;
    public bool ReplaceExistingMicPtt { get; init; }
    public string? MicSlot { get; init; }
    public KeyBind RadioPtt { get; init; } = KeyBind.Unset;
    public KeyBind RadioPttExtra { get; init; } = KeyBind.Unset;
    /// <summary>
    /// FastDefaults and WithoutMoreEdits set this back to true, not to the player's value.
    /// </summary>
    public bool StartReplayWhenOpened { get; init; } = true;
    public bool StartWithWindows { get; init; } = true;
    public bool OpenWhenSetupFinishes { get; init; }
    public bool DisguiseCadence { get; init; }
    public bool ChimeOnSave { get; init; } = true;
    public bool TrimToLength { get; init; } = true;
    public bool FixFocusMute { get; init; }
    public bool PreciseKeyframes { get; init; }
    public bool ScreenshotEnabled { get; init; }
    public KeyBind ScreenshotKey { get; init; } = KeyBind.Unset;
    public bool ScreenshotShutter { get; init; } = true;

    /// <summary>
    /// The choices with the canvas size the recorder should output. The same object
    /// when that size does not differ from the chosen one.
    /// </summary>
    public ClipChoices ForOutput()
    {
        // When the size is unchanged this returns the instance itself, so a reference comparison
        // shows whether it was adjusted.
        var (width, height) = ClipCanvas.OutputSize(CanvasWidth, CanvasHeight);
        return width == CanvasWidth && height == CanvasHeight
            ? this
            : WithCanvas(width, height);
    }

    /// <summary>
    /// Each copy method lists every property by hand. A property added to the class but left out of
    /// a method silently takes its default in that copy.
    /// </summary>
    public ClipChoices WithCanvas(int width, int height) => new()
    {
        Quality = Quality, Fps = Fps, ReplaySeconds = ReplaySeconds,
        CanvasWidth = width, CanvasHeight = height,
        ScreenshotEnabled = ScreenshotEnabled, ScreenshotKey = ScreenshotKey,
        ScreenshotShutter = ScreenshotShutter,
        SaveReplay = SaveReplay, SaveReplayExtra = SaveReplayExtra,
        ReplaceExistingSaveReplay = ReplaceExistingSaveReplay,
        MicPtt = MicPtt, MicPttExtra = MicPttExtra,
        ReplaceExistingMicPtt = ReplaceExistingMicPtt, MicSlot = MicSlot,
        RadioPtt = RadioPtt, RadioPttExtra = RadioPttExtra,
        StartReplayWhenOpened = StartReplayWhenOpened,
        StartWithWindows = StartWithWindows,
        OpenWhenSetupFinishes = OpenWhenSetupFinishes,
        DisguiseCadence = DisguiseCadence, ChimeOnSave = ChimeOnSave,
        TrimToLength = TrimToLength,
        FixFocusMute = FixFocusMute, PreciseKeyframes = PreciseKeyframes
    };

    /// <summary>
    /// The same choices with the given values changed and everything not given kept
    /// as it is.
    /// </summary>
    public ClipChoices Tune(
        string? quality = null,
        int? replaySeconds = null, int? canvasWidth = null, int? canvasHeight = null,
        KeyBind? saveReplay = null, bool? replaceSave = null,
        KeyBind? mic = null, bool? replaceMic = null,
        bool? disguise = null, bool? chime = null, bool? focus = null,
        bool? precise = null,
        bool? screenshot = null, KeyBind? screenshotKey = null) => new()
    {
        Quality = quality ?? Quality, Fps = Fps,
        ReplaySeconds = replaySeconds ?? ReplaySeconds,
        CanvasWidth = canvasWidth ?? CanvasWidth,
        CanvasHeight = canvasHeight ?? CanvasHeight,
        SaveReplay = saveReplay ?? SaveReplay,
        SaveReplayExtra = SaveReplayExtra,
        ReplaceExistingSaveReplay = replaceSave ?? ReplaceExistingSaveReplay,
        MicPtt = mic ?? MicPtt, MicPttExtra = MicPttExtra,
        ReplaceExistingMicPtt = replaceMic ?? ReplaceExistingMicPtt,
        MicSlot = MicSlot,
        RadioPtt = RadioPtt, RadioPttExtra = RadioPttExtra,
        StartReplayWhenOpened = StartReplayWhenOpened,
        StartWithWindows = StartWithWindows,
        OpenWhenSetupFinishes = OpenWhenSetupFinishes,
        DisguiseCadence = disguise ?? DisguiseCadence,
        ChimeOnSave = chime ?? ChimeOnSave,
        TrimToLength = TrimToLength,
        FixFocusMute = focus ?? FixFocusMute,
        PreciseKeyframes = precise ?? PreciseKeyframes,
        ScreenshotEnabled = screenshot ?? ScreenshotEnabled,
        ScreenshotKey = screenshotKey ?? ScreenshotKey,
        ScreenshotShutter = ScreenshotShutter
    };

    /// <summary>The same choices with a different save key, keeping the rest.</summary>
    public ClipChoices WithSaveReplay(KeyBind save, bool replace) => new()
    {
        Quality = Quality, Fps = Fps, ReplaySeconds = ReplaySeconds,
        CanvasWidth = CanvasWidth, CanvasHeight = CanvasHeight,
        SaveReplay = save, SaveReplayExtra = SaveReplayExtra,
        ReplaceExistingSaveReplay = replace,
        MicPtt = MicPtt, MicPttExtra = MicPttExtra,
        ReplaceExistingMicPtt = ReplaceExistingMicPtt, MicSlot = MicSlot,
        RadioPtt = RadioPtt, RadioPttExtra = RadioPttExtra,
        StartReplayWhenOpened = StartReplayWhenOpened,
        StartWithWindows = StartWithWindows,
        OpenWhenSetupFinishes = OpenWhenSetupFinishes,
        DisguiseCadence = DisguiseCadence, ChimeOnSave = ChimeOnSave,
        TrimToLength = TrimToLength,
        FixFocusMute = FixFocusMute, PreciseKeyframes = PreciseKeyframes,
        ScreenshotEnabled = ScreenshotEnabled, ScreenshotKey = ScreenshotKey,
        ScreenshotShutter = ScreenshotShutter
    };

    /// <summary>
    /// The save key and the options that carry over; quality, length, resolution and
    /// the other keys go back to their defaults.
    /// </summary>
    public ClipChoices FastDefaults() => new()
    {
        SaveReplay = SaveReplay, ReplaceExistingSaveReplay = ReplaceExistingSaveReplay,
        StartWithWindows = StartWithWindows,
        ChimeOnSave = ChimeOnSave, TrimToLength = TrimToLength,
        FixFocusMute = FixFocusMute, PreciseKeyframes = PreciseKeyframes,
        ScreenshotEnabled = ScreenshotEnabled, ScreenshotKey = ScreenshotKey,
        ScreenshotShutter = ScreenshotShutter
    };

    /// <summary>
    /// Both mic keys and the radio keys go back to Unset, ReplaceExistingMicPtt to false and
    /// MicSlot to null. Everything else is kept.
    /// </summary>
    public ClipChoices WithoutMicAndRadio() => new()
    {
        Quality = Quality, Fps = Fps, ReplaySeconds = ReplaySeconds,
        CanvasWidth = CanvasWidth, CanvasHeight = CanvasHeight,
        SaveReplay = SaveReplay, SaveReplayExtra = SaveReplayExtra,
        ReplaceExistingSaveReplay = ReplaceExistingSaveReplay,
        StartReplayWhenOpened = StartReplayWhenOpened,
        StartWithWindows = StartWithWindows,
        OpenWhenSetupFinishes = OpenWhenSetupFinishes,
        DisguiseCadence = DisguiseCadence, ChimeOnSave = ChimeOnSave,
        TrimToLength = TrimToLength,
        FixFocusMute = FixFocusMute, PreciseKeyframes = PreciseKeyframes,
        ScreenshotEnabled = ScreenshotEnabled, ScreenshotKey = ScreenshotKey,
        ScreenshotShutter = ScreenshotShutter
    };

    /// <summary>
    /// The same keys, length, frame rate and resolution, with the quality, the disguised
    /// cadence, starting the replay when the recorder opens and opening it when setup
    /// finishes all back on their defaults.
    /// </summary>
    public ClipChoices WithoutMoreEdits() => new()
    {
        SaveReplay = SaveReplay, SaveReplayExtra = SaveReplayExtra,
        ReplaceExistingSaveReplay = ReplaceExistingSaveReplay,
        Fps = Fps, ReplaySeconds = ReplaySeconds,
        CanvasWidth = CanvasWidth, CanvasHeight = CanvasHeight,
        MicPtt = MicPtt, MicPttExtra = MicPttExtra,
        ReplaceExistingMicPtt = ReplaceExistingMicPtt, MicSlot = MicSlot,
        RadioPtt = RadioPtt, RadioPttExtra = RadioPttExtra,
        StartWithWindows = StartWithWindows,
        ChimeOnSave = ChimeOnSave, TrimToLength = TrimToLength,
        FixFocusMute = FixFocusMute, PreciseKeyframes = PreciseKeyframes,
        ScreenshotEnabled = ScreenshotEnabled, ScreenshotKey = ScreenshotKey,
        ScreenshotShutter = ScreenshotShutter
    };

    /// <summary>
    /// The same choices with the screenshot switched on or off and its key set.
    /// </summary>
    public ClipChoices WithScreenshot(bool enabled, KeyBind key) => new()
    {
        Quality = Quality, Fps = Fps, ReplaySeconds = ReplaySeconds,
        CanvasWidth = CanvasWidth, CanvasHeight = CanvasHeight,
        SaveReplay = SaveReplay, SaveReplayExtra = SaveReplayExtra,
        ReplaceExistingSaveReplay = ReplaceExistingSaveReplay,
        MicPtt = MicPtt, MicPttExtra = MicPttExtra,
        ReplaceExistingMicPtt = ReplaceExistingMicPtt, MicSlot = MicSlot,
        RadioPtt = RadioPtt, RadioPttExtra = RadioPttExtra,
        StartReplayWhenOpened = StartReplayWhenOpened,
        StartWithWindows = StartWithWindows,
        OpenWhenSetupFinishes = OpenWhenSetupFinishes,
        DisguiseCadence = DisguiseCadence, ChimeOnSave = ChimeOnSave,
        TrimToLength = TrimToLength,
        FixFocusMute = FixFocusMute, PreciseKeyframes = PreciseKeyframes,
        ScreenshotEnabled = enabled, ScreenshotKey = key,
        ScreenshotShutter = ScreenshotShutter
    };

    /// <summary>
    /// Returns null when valid, otherwise only the first failing rule's message, checked as
    /// quality, frame rate, length, then resolution. Keys are not checked.
    /// </summary>
    public string? Validate()
    {
        // Any alias Canonical knows passes, for example "medium" or "Stream". "MEDIUM" fails
        // because only the listed spellings match.
        if (ClipQuality.Canonical(Quality) is null) return "Quality must be High quality, Medium, Low, or an existing OBS preset name.";
        if (Fps is not (30 or 60 or 120)) return "Frame rate must be 30, 60, or 120.";
        if (ReplaySeconds is not (30 or 60 or 120 or 180 or 300)) return "Clip length must be 30 seconds, or 1, 2, 3, or 5 minutes.";
        if (!ClipCanvas.IsKnown(CanvasWidth, CanvasHeight)) return "Resolution must be 720p or 1080p.";
        return null;
    }

    /// <summary>
    /// The preset label written for the recorder's encoder.
    /// </summary>
    public string QualityToken => ClipQuality.Token(Quality);

    /// <summary>
    /// The NVENC preset each quality maps to. Anything other than Medium and Low gets p5.
    /// </summary>
    public string NvencPreset => ClipQuality.Canonical(Quality) switch
    {
        "Small" => "p4",
        "Low" => "p3",
        _ => "p5"
    };

    /// <summary>
    /// The suggested setup: save on F12, replacing an existing key, the replay started
    /// when the recorder opens, the recorder opened when setup finishes and started
    /// with Windows.
    /// </summary>
    public static ClipChoices SuggestedPackage() => new()
    {
        SaveReplay = KeyBind.F12,
        ReplaceExistingSaveReplay = true,
        StartReplayWhenOpened = true,
        OpenWhenSetupFinishes = true,
        StartWithWindows = true
    };
}

/// <summary>
/// The recorder's named quality presets.
/// </summary>
public static class ClipQuality
{
    /// <summary>
    /// Trims, then matches exact spellings only. Null or unknown text gives null. "Medium" and
    /// "Small" are the same preset, kept as "Small".
    /// </summary>
    public static string? Canonical(string? value) => value?.Trim() switch
    {
        "Stream" or "stream" => "Stream",
        "Medium" or "medium" or "Small" or "small" => "Small",
        "HQ" or "hq" or "High" or "High quality" => "HQ",
        "Lossless" or "lossless" => "Lossless",
        "Low" or "low" => "Low",
        _ => null
    };

    /// <summary>
    /// Low writes the same token as HQ, and unknown text also gives HQ. Only NvencPreset tells Low
    /// apart, with p3.
    /// </summary>
    public static string Token(string? value) => Canonical(value) switch
    {
        "Low" => "HQ",
        "Small" => "Small",
        "Stream" => "Stream",
        "Lossless" => "Lossless",
        _ => "HQ"
    };

    /// <summary>
    /// The label the screen prints for a quality.
    /// </summary>
    public static string UiLabel(string? value) => Canonical(value) switch
    {
        "Small" => "Medium",
        "Low" => "Low",
        "Stream" => "High quality",
        "Lossless" => "High quality",
        _ => "High quality"
    };
}

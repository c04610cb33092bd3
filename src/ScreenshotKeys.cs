namespace VelriFen.Setup.Core;

/// <summary>
/// Choosing the screenshot shortcut.
/// </summary>
public static class ScreenshotKeys
{
    /// <summary>Scroll Lock.</summary>
    public static readonly KeyBind Default = KeyBind.Named("OBS_KEY_SCROLLLOCK", "Scroll Lock");

    /// <summary>Tried in order; the first acceptable one is used.</summary>
    public static readonly (string ObsKey, string Label)[] Candidates =
    [
        ("OBS_KEY_SCROLLLOCK", "Scroll Lock"),
        ("OBS_KEY_F8", "F8"),
        ("OBS_KEY_F9", "F9"),
        ("OBS_KEY_F10", "F10"),
        ("OBS_KEY_F11", "F11"),
        ("OBS_KEY_PAUSE", "Pause"),
        ("OBS_KEY_MOUSE5", "Mouse 5"),
    ];

    /// <summary>
    /// True when the shortcut is one that may be written, is not F12 or an Alt
    /// combination, clashes with no reserved key, and is not bound in config.cfg.
    /// </summary>
    /// <param name="reserved">
    /// Other keys in use - the extra replay key and every configured push-to-talk.
    /// </param>
    public static bool Acceptable(KeyBind key, string? cfg, KeyBind save, params KeyBind[] reserved)
    {
        // A key that does not write, or any Alt combination, is never chosen. F12 is refused just
        // below.
        if (!key.Writes || key.Alt)
            return false;

        if (key.ObsKey.Equals("OBS_KEY_F12", StringComparison.Ordinal))
            return false;

        // SaveReplay is checked on its own. The reserved list holds only its extra key.
        if (Clashes(key, save))
            return false;
        foreach (KeyBind other in reserved)
        {
            if (Clashes(key, other))
                return false;
        }

        // With no config text, the config.cfg check is skipped.
        return string.IsNullOrEmpty(cfg) || !FiveMBinds.IsBound(cfg, key.ObsKey);
    }

    /// <summary>
    /// Replaces a shortcut that is not acceptable with the first acceptable
    /// candidate. When none is free, the screenshot is left without a key.
    /// </summary>
    public static ClipChoices Prefer(ClipChoices choices, string? cfg)
    {
        // Disabled screenshots pass through unchanged.
        if (!choices.ScreenshotEnabled)
            return choices;

        KeyBind[] reserved = Reserved(choices);
        // A current key that passes is kept, even if it comes later in Candidates or is not among
        // them.
        if (Acceptable(choices.ScreenshotKey, cfg, choices.SaveReplay, reserved))
            return choices;

        foreach ((string obs, string label) in Candidates)
        {
            KeyBind candidate = KeyBind.Named(obs, label);
            if (Acceptable(candidate, cfg, choices.SaveReplay, reserved))
                return choices.WithScreenshot(true, candidate);
        }

        // Nothing is free: the screenshot gets no key.
        return choices.WithScreenshot(true, KeyBind.Unset);
    }

    /// <summary>A note for the summary when the chosen shortcut is not
    /// acceptable; null otherwise.</summary>
    public static string? Note(ClipChoices choices, string? cfg)
    {
        if (!choices.ScreenshotEnabled)
            return null;
        // Non-null whenever Acceptable rejects the current key, using the same reserved set as
        // Prefer.
        return Acceptable(choices.ScreenshotKey, cfg, choices.SaveReplay,
                Reserved(choices))
            ? null
            : "No free screenshot key was found. F12, Alt combinations, the " +
              "clip key, push-to-talk, and keys bound in FiveM are skipped.";
    }

    private static KeyBind[] Reserved(ClipChoices choices)
    {
        return [choices.SaveReplayExtra, choices.MicPtt, choices.MicPttExtra, choices.RadioPtt,
            choices.RadioPttExtra];
    }

    /// <summary>
    /// Binds that do not write are ignored, so an unset push-to-talk never blocks a candidate.
    /// </summary>
    private static bool Clashes(KeyBind key, KeyBind other) => other.Writes && key.SameCombo(other);


    /// <summary>
    /// The Win32 virtual-key code for the shortcut; 0 when the key has no
    /// mapping.
    /// </summary>
    public static int VirtualKey(string obsKey) => obsKey switch
    {
        "OBS_KEY_F8" => 0x77,
        "OBS_KEY_F9" => 0x78,
        "OBS_KEY_F10" => 0x79,
        "OBS_KEY_F11" => 0x7A,
        "OBS_KEY_F12" => 0x7B,
        "OBS_KEY_PAUSE" => 0x13,
        "OBS_KEY_SCROLLLOCK" => 0x91,
        "OBS_KEY_MOUSE4" => 0x05,
        "OBS_KEY_MOUSE5" => 0x06,
        "OBS_KEY_V" => 0x56,
        "OBS_KEY_C" => 0x43,
        "OBS_KEY_X" => 0x58,
        _ => 0,
    };
}

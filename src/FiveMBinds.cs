namespace VelriFen.Setup.Core;

// Candidate keys for the Save Replay hotkey, picked to be hard to mistake for
// anything FiveM uses, and checked against the binds in fivem.cfg.
public static class FiveMBinds
{
    // Each OBS key with its label and the tokens fivem.cfg may spell it as,
    // matched case-insensitively.
    private static readonly (string ObsKey, string Label, string[] Tokens)[] Candidates =
    {
        ("OBS_KEY_F12",          "F12",         new[] { "F12" }),
        ("OBS_KEY_MOUSE5",       "Mouse 5",     new[] { "MOUSE5", "MOUSE_5" }),
        ("OBS_KEY_PAUSE",        "Pause",       new[] { "PAUSE" }),
        ("OBS_KEY_SCROLLLOCK",   "Scroll Lock", new[] { "SCROLLLOCK", "SCROLL" }),
    };

    /// <summary>
    /// The first existing path in this order wins.
    /// </summary>
    public static string? FindCfg(SetupRoots roots)
    {
        foreach (var candidate in new[]
        {
            Path.Combine(roots.AppData, "CitizenFX", "fivem.cfg"),
            Path.Combine(roots.LocalAppData, "FiveM", "FiveM.app", "citizen", "fivem.cfg"),
            Path.Combine(roots.LocalAppData, "FiveM", "FiveM.app", "fivem.cfg"),
        })
            if (File.Exists(candidate)) return candidate;
        return null;
    }

    public static string? ReadCfg(SetupRoots roots)
    {
        var path = FindCfg(roots);
        if (path is null) return null;
        try { return File.ReadAllText(path); }
        catch { return null; }
    }

    // Keep the user's combo unless FiveM already binds it; then take the first
    // free candidate. Only the replay key is checked, because the other
    // hotkeys have no counterpart in-game and cannot collide with FiveM.
    public static ClipChoices Prefer(ClipChoices choices, string? cfg)
    {
        // No cfg, or no replay hotkey being written, leaves the choices untouched.
        if (cfg is null || !choices.SaveReplay.Writes) return choices;
        if (!IsBound(cfg, choices.SaveReplay.ObsKey)) return choices;
        var free = FirstFree(cfg);
        // When every candidate is bound, the user's combo is kept even though FiveM binds it.
        if (free is null || choices.SaveReplay.SameCombo(free)) return choices;
        return choices.WithSaveReplay(free, choices.ReplaceExistingSaveReplay);
    }

    public static bool IsBound(string cfg, string obsKey)
    {
        var comparison = StringComparison.OrdinalIgnoreCase;
        var tokens = TokensFor(obsKey);
        foreach (var raw in cfg.Split('\n'))
        {
            var line = raw.Trim();
            // Lines starting with # or // are comments.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith("//", comparison))
                continue;
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) continue;
            if (!parts[0].Equals("bind", comparison) && !parts[0].Equals("rbind", comparison))
                continue;
            // "bind keyboard F12 cmd" puts the key at index 2, and "bind F12 cmd" at index 1.
            var keyIndex = 1;
            if (parts.Length >= 3 && IsMapper(parts[1])) keyIndex = 2;
            if (keyIndex >= parts.Length) continue;
            // Quotes are stripped so "F12" matches F12.
            var bound = parts[keyIndex].Trim('"');
            foreach (var accepted in tokens)
                if (bound.Equals(accepted, comparison)) return true;
        }
        return false;
    }

    // The first candidate that fivem.cfg does not bind.
    private static KeyBind? FirstFree(string cfg)
    {
        // Table order is preference order, so F12 is tried first.
        foreach (var (obsKey, label, _) in Candidates)
            if (!IsBound(cfg, obsKey))
                return KeyBind.Named(obsKey, label);
        return null;
    }

    // Keys outside the table fall back to the name without its OBS_KEY_ prefix.
    private static string[] TokensFor(string obsKey)
    {
        // Example: OBS_KEY_HOME is outside the table and becomes HOME.
        foreach (var (key, _, tokens) in Candidates)
            if (key.Equals(obsKey, StringComparison.Ordinal)) return tokens;
        const string prefix = "OBS_KEY_";
        if (obsKey.StartsWith(prefix, StringComparison.Ordinal) && obsKey.Length > prefix.Length)
            return new[] { obsKey[prefix.Length..] };
        return new[] { obsKey };
    }

    private static bool IsMapper(string token)
        => token.Equals("keyboard", StringComparison.OrdinalIgnoreCase)
        || token.Equals("mouse", StringComparison.OrdinalIgnoreCase);
}

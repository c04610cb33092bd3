using System.Text.RegularExpressions;

namespace VelriFen.Setup.Core;

// Copy for the conflicts SetupStatus reports.
//
// Only ever a line the user can act on themselves, such as "turn X off in
// Settings". VelriFen never toggles another program's setting, so no line
// here may imply we did.
public static class ConflictCopy
{
    /// <summary>
    /// A null signal means the check could not run: its Known flag is false and it adds no line.
    /// Only Game Bar produces a user-facing line; Instant Replay only sets flags.
    /// </summary>
    public static ConflictReport FromSignals(bool? gameBar, bool? instantReplay)
    {
        var lines = new List<string>();
        if (gameBar == true)
            lines.Add("Windows Game Bar background capture looks turned on. " +
                      "Turn it off yourself in Settings → Gaming → Captures.");
        return new ConflictReport
        {
            GameBarEnabled = gameBar == true,
            GameBarKnown = gameBar.HasValue,
            InstantReplaySuspected = instantReplay == true,
            InstantReplayKnown = instantReplay.HasValue,
            Lines = lines,
        };
    }
}

// NVIDIA App Instant Replay reads.
//
// Every file scanned below is one the NVIDIA App writes about itself; these
// functions read and never write. Reporting false only proves that these
// schemas do not show a capture setting. It does not turn NVIDIA's replay off.
public static class InstantReplaySignals
{
    // Where NVIDIA App stores its own settings. Relative to LOCALAPPDATA.
    public static readonly string[] RelativeFiles = new[]
    {
        Path.Combine("NVIDIA Corporation", "NVIDIA Share", "settings.json"),
        Path.Combine("NVIDIA Corporation", "NVIDIA Share", "settings.txt"),
        Path.Combine("NVIDIA", "NVIDIA App", "instant-replay.json"),
        Path.Combine("NVIDIA Corporation", "NVIDIA App", "NvBackend",
                     "ApplicationStorage.json"),
    };

    // null when nothing can be checked; false when nothing says Instant Replay
    // is on. Never throws — this runs from SetupStatus on the UI thread.
    public static bool? Read(string localAppData)
    {
        // No usable LOCALAPPDATA means nothing was checked, so the answer is null, not false.
        if (string.IsNullOrEmpty(localAppData) || !Directory.Exists(localAppData)) return null;
        var anyFile = false;
        foreach (var relative in RelativeFiles)
        {
            var path = Path.Combine(localAppData, relative);
            if (!File.Exists(path)) continue;
            anyFile = true;
            string text;
            // An unreadable file still counts as present, so a locked file can give false rather
            // than null.
            try { text = File.ReadAllText(path); }
            catch { continue; }
            // The first file that looks enabled decides; later files are not read.
            if (LooksEnabled(text)) return true;
        }
        // Files present but none of them enabled is a real answer: the NVIDIA
        // App has been installed and says the feature is off.
        return anyFile ? false : null;
    }

    // Settings may be a JSON blob or flat lines, so accept both rather than
    // pin one schema that moves. A key being present while off is not a finding.
    public static bool LooksEnabled(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        // The key=value pattern below uses inline (?im) instead of these options, so ^ and $
        // anchor per line. The object form allows at most 240 characters without a closing brace
        // before "enabled", so a nested object in between stops the match.
        const RegexOptions o = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        // JSON: the key directly followed by true.
        if (Regex.IsMatch(text, "\"(?:InstantReplayEnabled|instantReplayEnabled|instantReplay)\"\\s*:\\s*true", o))
            return true;
        // Flat/registry form: a key=value line.
        if (Regex.IsMatch(text, @"(?im)^\s*(?:InstantReplayEnabled|DVREnabled)\s*=\s*1\s*$",
            RegexOptions.CultureInvariant))
            return true;
        // Object form: "InstantReplay": { ... "enabled": true ... } with the
        // enabled key close after it (bounded).
        if (Regex.IsMatch(text,
            "\"(?:InstantReplay|instantReplay)\"\\s*:\\s*\\{[^}]{0,240}\"enabled\"\\s*:\\s*true", o))
            return true;
        return false;
    }

    // A definite file or registry yes is enough, and so is the NVIDIA container
    // running with active encoder sessions.
    public static bool? Combine(bool? files, bool? registry,
        bool nvcontainerRunning, int? encoderSessions)
    {
        // A null encoder session count counts as no sessions. Both sources null with no live
        // session gives null; any known false with no yes gives false. Example: files null,
        // registry false, container running, 0 sessions gives false.
        if (files == true || registry == true ||
            (nvcontainerRunning && encoderSessions is > 0)) return true;
        if (files == null && registry == null &&
            !(nvcontainerRunning && encoderSessions is > 0))
        {
            return null;
        }
        return false;
    }
}

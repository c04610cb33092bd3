/*
 * Reads Discord and Xbox Game Bar settings text and reports whether Discord clips look enabled and
 * which capture hotkey each tool uses. It never writes anything back. Both hotkey readers share
 * ReadHotkey, which tries each candidate key name in turn. For each name it looks first for a
 * quoted JSON value, then for an INI-style line, and returns the first value found, or null.
 */
using System;
using System.Text.RegularExpressions;

namespace VelriFen.Setup.Core
{
    /// <summary>
    /// Names Discord and Xbox Game Bar settings without changing them.
    /// </summary>
    public static class CaptureClash
    {
        public static bool DiscordClipsLookOn(string text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return false;
            }

            // The key must be quoted and followed by a bare true. For example, "clipsEnabled":
            // true matches, but "clipsEnabled": "true" as a string does not, and false is
            // returned.
            return Regex.IsMatch(
                text,
                @"""(?:CLIPS_ENABLED|clipsEnabled|clips_enabled)""\s*:\s*true",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        public static string DiscordHotkey(string text)
        {
            return ReadHotkey(text, "clipsHotkey", "CLIPS_HOTKEY", "clips_hotkey");
        }

        public static string GameBarHotkey(string text)
        {
            return ReadHotkey(text, "RecordingHotkey", "CaptureHotkey", "gameBarHotkey");
        }

        private static string ReadHotkey(string text, params string[] names)
        {
            if (String.IsNullOrEmpty(text))
            {
                return null;
            }

            // The order of names sets priority, and each name gets both the JSON and the INI
            // pattern before the next name is tried. So a JSON value for a later name loses to an
            // INI line for an earlier one.
            foreach (String name in names)
            {
                // JSON settings file.
                Match quoted = Regex.Match(
                    text,
                    "\"" + name + "\"\\s*:\\s*\"([^\"]+)\"",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (quoted.Success)
                {
                    return quoted.Groups[1].Value;
                }

                // INI line that uses `=`.
                Match plain = Regex.Match(
                    text,
                    "(?im)^\\s*" + name + @"\s*=\s*(\S+)\s*$",
                    RegexOptions.CultureInvariant);
                if (plain.Success)
                {
                    // The INI value must be one run of non-space characters, and surrounding
                    // quotes are trimmed. For example, clipsHotkey = "F9" gives F9, while
                    // clipsHotkey = Ctrl + F9 fails the pattern, so the next name is tried.
                    return plain.Groups[1].Value.Trim('"');
                }
            }

            return null;
        }
    }
}

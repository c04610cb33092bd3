namespace VelriFen.Setup.Core;

using System.Collections.Generic;
using System.IO;

/// <summary>
/// OBS finds its en-US.ini relative to its working directory, so it is launched from its
/// own directory and only counts as launchable when that locale file is there.
/// </summary>
public static class ObsLaunch
{
    /// <summary>
    /// Empty when the full path has no parent directory, as for a drive root.
    /// </summary>
    public static string WorkingDirectory(string exePath) =>
        Path.GetDirectoryName(Path.GetFullPath(exePath)) ?? "";

    /// <summary>
    /// The file that makes a copy launchable, or null. Looked for under
    /// ../../data/obs-studio/locale/, then ../data/obs-studio/locale/, then locale/.
    /// </summary>
    public static string? LocaleFile(string exePath)
    {
        string dir = WorkingDirectory(exePath);
        if (dir.Length == 0)
        {
            return null;
        }

        // Example: for C:\obs\bin\64bit\obs64.exe the first candidate is
        // C:\obs\data\obs-studio\locale\en-US.ini. When several exist, this order decides which is
        // returned.
        foreach (string rel in new[] {
                     Path.Combine("..", "..", "data", "obs-studio", "locale", "en-US.ini"),
                     Path.Combine("..", "data", "obs-studio", "locale", "en-US.ini"),
                     Path.Combine("locale", "en-US.ini") })
        {
            string candidate = Path.GetFullPath(Path.Combine(dir, rel));
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// The first candidate OBS can start from: obs64.exe AND its locale data. Existence
    /// alone would let a copy without its data win. Falls back to exe when none qualifies.
    /// </summary>
    public static string? Prefer(string exe, IEnumerable<string> others)
    {
        if (!string.IsNullOrWhiteSpace(exe) && File.Exists(exe) && LocaleFile(exe) != null)
        {
            return exe;
        }

        foreach (string other in others)
        {
            if (!string.IsNullOrWhiteSpace(other) && File.Exists(other) && LocaleFile(other) != null)
            {
                return other;
            }
        }

        // The fallback is returned unchecked, so it may be blank or a copy without its locale
        // data.
        return exe;
    }
}

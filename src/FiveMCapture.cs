using System.Text.RegularExpressions;

namespace VelriFen.Setup.Core;

// FiveM's game process carries its build in its name
// (FiveM_b<build>_GTAProcess.exe), and its window class is grcWindow.
public static class FiveMCapture
{
    // Window title and class with no executable, so any build matches.
    public const string WindowClassSetting = "FiveM:grcWindow:";

    public const int ClassPriority = 0;

    // Highest build among the running processes and the install tree.
    public static string? FindExe(SetupRoots roots)
    {
        string? bestName = null;
        // Starting at -1 lets build 0 still be picked.
        var bestBuild = -1;
        void Consider(string? fileName)
        {
            var match = ExeFile.Match(fileName ?? "");
            if (!match.Success) return;
            // A digit run beyond int range throws here. Both callers run this inside try blocks.
            var build = int.Parse(match.Groups[1].Value,
                System.Globalization.CultureInfo.InvariantCulture);
            // Equal builds keep the first one seen, so a running process beats the install tree at
            // the same build.
            if (build <= bestBuild) return;
            bestBuild = build;
            bestName = match.Value;
        }

        try
        {
            foreach (var process in System.Diagnostics.Process.GetProcesses())
            {
                // ProcessName has no extension, so .exe is added for the pattern.
                try { Consider(process.ProcessName + ".exe"); }
                catch { /* process exited or is inaccessible */ }
                finally { process.Dispose(); }
            }
        }
        catch { /* enumeration refused: fall through to the install scan */ }

        var installRoot = Path.Combine(roots.LocalAppData, "FiveM");
        if (Directory.Exists(installRoot)) Walk(installRoot, 0, 0, Consider);
        return bestName;
    }

    private static readonly Regex ExeFile = new(
        @"^FiveM_b(\d+)_GTAProcess\.exe$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    // Bounded in depth and in directories visited; cache, crash, log and
    // browser folders are skipped.
    private static int Walk(string dir, int depth, int visited, Action<string?> consider)
    {
        // Depth runs from 0 to 6, and the walk stops after about 300 directories.
        if (depth > 6 || visited > 300) return visited;
        visited++;
        try
        {
            foreach (var file in Directory.EnumerateFiles(dir, "FiveM_b*_GTAProcess.exe"))
                consider(Path.GetFileName(file) is { } name ? name : "");
        }
        catch { return visited; }

        // At the deepest level, files are checked but subdirectories are not entered.
        if (depth == 6) return visited;
        try
        {
            foreach (var sub in Directory.EnumerateDirectories(dir))
            {
                var leaf = Path.GetFileName(sub);
                if (leaf.Equals("cache", StringComparison.OrdinalIgnoreCase)
                    || leaf.Equals("crashes", StringComparison.OrdinalIgnoreCase)
                    || leaf.Equals("logs", StringComparison.OrdinalIgnoreCase)
                    || leaf.Equals("browser", StringComparison.OrdinalIgnoreCase))
                    continue;
                visited = Walk(sub, depth + 1, visited, consider);
                if (visited > 300) break;
            }
        }
        catch { /* unreadable directory: keep what was visited */ }
        return visited;
    }
}

/*
 * Judges how stable an OBS install is from files under its config root and a few runtime facts.
 * ScanCrashes and ScanLog read the "crashes" and "logs" folders, reading only a fixed head of each
 * file, and ScanCrashes sorts each recent dump with Classify. Lag and PerHour turn log text into a
 * rate of lagging or invalidated lines, while Hung combines process state, dump time, socket reply
 * and log age. PluginDirectory, PluginFiles and ThirdParty find plugin DLLs and keep the names
 * outside the bundled set. The only shared state is the read-only name set and the compiled
 * patterns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace VelriFen.Setup.Core;

public static class ObsStability
{
    /// <summary>
    /// Used by Hung: a log last written 181 seconds ago counts as stale, one written 180 seconds
    /// ago does not.
    /// </summary>
    public const int StaleLogSeconds = 180;
    public const int WebSocketPort = 4455;
    /// <summary>Command-line switch that makes OBS load only its bundled plugins.</summary>
    public const string BundledPluginsArgument = "--only-bundled-plugins";

    /// <summary>
    /// Audio markers are checked before "plugin", so a dump that mentions both "win-wasapi" and
    /// "plugin" is AudioCapture. All matching ignores case.
    /// </summary>
    public static CrashClass Classify(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return CrashClass.Other;
        if (text.Contains("swresample", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("ProcessCaptureData", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("win-wasapi", StringComparison.OrdinalIgnoreCase))
        {
            return CrashClass.AudioCapture;
        }

        return text.Contains("plugin", StringComparison.OrdinalIgnoreCase) ? CrashClass.Plugin : CrashClass.Other;
    }

    /// <summary>
    /// A missing dump never reads as health. Hung = running, AND any of: a dump written since this launch,
    /// no reply on the WebSocket port, or a log that has been silent for more than <see cref="StaleLogSeconds"/>.
    /// </summary>
    public static bool Hung(
        bool running, DateTimeOffset? crashUtc, DateTimeOffset? startedUtc, DateTimeOffset? logUtc,
        DateTimeOffset now, bool socketReplied)
    {
        // The checks short-circuit in order, so a fresh dump marks the process hung even when the
        // socket replied.
        if (!running) return false;
        if (FreshCrash(crashUtc, startedUtc)) return true;
        if (!socketReplied) return true;
        // A null log time never makes the process hung by itself.
        return logUtc is { } written && (now - written).TotalSeconds > StaleLogSeconds;
    }

    /// <summary>A dump counts only when it was written at or after the current launch.</summary>
    public static bool FreshCrash(DateTimeOffset? crashUtc, DateTimeOffset? startedUtc) =>
        crashUtc is { } written && startedUtc is { } started && written >= started;

    /// <summary>
    /// Counts the log lines that report lagging or invalidated sources, and returns the newest "HH:MM:SS" stamp
    /// in hours. Without any stamp the hours are one when lines were counted, else zero.
    /// </summary>
    public static (int Lines, double Hours) Lag(string log)
    {
        // Null or empty text gives no lines and zero hours.
        if (string.IsNullOrEmpty(log)) return (0, 0);
        var count = 0;
        double newest = 0;
        // Splitting on '\n' leaves a trailing '\r' on CRLF lines; the stamp pattern is anchored at
        // the start, so this does not affect it.
        foreach (var raw in log.Split('\n'))
        {
            if (raw.Contains("lagging", StringComparison.OrdinalIgnoreCase) ||
                raw.Contains("invalidated", StringComparison.OrdinalIgnoreCase))
            {
                count++;
            }
            // Every line is checked for a stamp, not only the counted ones, so the hours reflect
            // the latest stamp anywhere in the log.
            var match = TimeStamp.Match(raw);
            if (!match.Success) continue;
            // For example, "02:30:15" gives 2*3600 + 30*60 + 15 = 9015 seconds, which becomes
            // about 2.504 hours below.
            var seconds = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * 3600
                        + int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) * 60
                        + int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
            if (seconds > newest) newest = seconds;
        }
        // Fall back to one hour when there is no stamp.
        var hours = newest > 0 ? newest / 3600 : (count > 0 ? 1 : 0);
        return (count, hours);
    }

    /// <summary>
    /// For example, 10 lines over 2.5 hours gives 4. With zero or negative hours the line count is
    /// returned as is, and zero or negative lines give 0.
    /// </summary>
    public static double PerHour(int lines, double hours) =>
        lines <= 0 ? 0 : hours <= 0 ? lines : lines / hours;

    /// <summary>The plugin names that are not in the bundled set.</summary>
    public static IReadOnlyList<string> ThirdParty(IEnumerable<string> pluginFileNames)
    {
        var third = new List<string>();
        foreach (var name in pluginFileNames)
        {
            // Dropping the extension lets "obs-websocket.dll" match "obs-websocket". Duplicates
            // are kept, and the set ignores case.
            var stem = Path.GetFileNameWithoutExtension(name);
            if (!BundledPlugins.Contains(stem)) third.Add(stem);
        }
        return third;
    }

    /// <summary>Counts the crash dumps of the last seven days by class; the newest time covers every dump.</summary>
    public static CrashScan ScanCrashes(string? configRoot, DateTimeOffset now)
    {
        // With no root or no folder, the result has zero counts and no newest time.
        if (string.IsNullOrEmpty(configRoot)) return new CrashScan(0, 0, 0, null);
        var dir = Path.Combine(configRoot, "crashes");
        if (!Directory.Exists(dir)) return new CrashScan(0, 0, 0, null);

        var window = now.AddDays(-7);
        DateTimeOffset? newest = null;
        var audio = 0; var plugin = 0; var other = 0;
        try
        {
            foreach (var path in Directory.EnumerateFiles(dir))
            {
                DateTimeOffset stamp;
                // A file whose write time cannot be read is skipped entirely and does not affect
                // the counts or the newest time.
                try { stamp = new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { continue; }
                // The newest time is updated before the window check, so it can come from a dump
                // older than seven days.
                if (newest is not { } seen || stamp > seen) newest = stamp;
                // A dump stamped exactly at the window edge is still counted.
                if (stamp < window) continue;
                // Only the first 64 KiB of each dump is classified.
                switch (Classify(ReadHead(path, 65536)))
                {
                    case CrashClass.AudioCapture: audio++; break;
                    case CrashClass.Plugin: plugin++; break;
                    default: other++; break;
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // If enumeration fails partway, the counts and newest time gathered so far are
            // returned.
            return new CrashScan(audio, plugin, other, newest);
        }
        return new CrashScan(audio, plugin, other, newest);
    }

    public static LogScan ScanLog(string? configRoot)
    {
        if (string.IsNullOrEmpty(configRoot)) return new LogScan("", null, null, null);
        var dir = Path.Combine(configRoot, "logs");
        if (!Directory.Exists(dir)) return new LogScan("", null, null, null);

        // Select the log by its last write time.
        string? best = null;
        DateTimeOffset? bestStamp = null;
        try
        {
            foreach (var path in Directory.EnumerateFiles(dir))
            {
                DateTimeOffset stamp;
                try { stamp = new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { continue; }
                // The comparison is strict, so when two logs share a write time the one enumerated
                // first is kept.
                if (bestStamp is { } existing && stamp <= existing) continue;
                bestStamp = stamp;
                best = path;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // An enumeration failure discards any log already found, which gives the empty result
            // below.
            best = null;
        }
        if (best is null) return new LogScan("", null, null, null);

        var text = ReadHead(best, 1_000_000);
        // WrittenUtc is the chosen file's write time, which Hung can use as its log age.
        return new LogScan(text, bestStamp, ReadVersion(text), ReadArgs(text));
    }

    /// <summary>
    /// Walks back from the process image to the OBS root and into <c>obs-plugins\64bit</c>.
    /// </summary>
    public static string? PluginDirectory(string? exe)
    {
        if (string.IsNullOrWhiteSpace(exe)) return null;
        var bin = Path.GetDirectoryName(exe);
        if (string.IsNullOrEmpty(bin)) return null;
        try
        {
            // For example, "C:\obs\bin\64bit\obs64.exe" gives bin "C:\obs\bin\64bit" and a
            // candidate of "C:\obs\obs-plugins\64bit".
            var candidate = Path.GetFullPath(Path.Combine(bin, "..", "..", "obs-plugins", "64bit"));
            return Directory.Exists(candidate) ? candidate : null;
        }
        catch
        {
            // Any failure while building or checking the path gives null.
            return null;
        }
    }

    public static IReadOnlyList<string> PluginFiles(string? directory)
    {
        if (string.IsNullOrEmpty(directory)) return Array.Empty<string>();
        try
        {
            // Only bare file names are returned, which is the form ThirdParty expects. The cast
            // only drops nullability.
            return Directory.EnumerateFiles(directory, "*.dll")
                .Select(Path.GetFileName)
                .Cast<string>()
                .Where(name => !string.IsNullOrEmpty(name))
                .ToList();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    public static bool WebsocketDllPresent(string? directory)
    {
        // A missing directory or a failed check both report the DLL as present.
        if (string.IsNullOrEmpty(directory)) return true;
        try { return File.Exists(Path.Combine(directory, "obs-websocket.dll")); }
        catch { return true; }
    }

    private static string ReadHead(string path, int max)
    {
        try
        {
            // ReadWrite: OBS may still be writing the file.
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The buffer is capped by both max and the file length. A single Read may return fewer
            // bytes, so only the bytes read are decoded.
            var bytes = new byte[(int)Math.Min(max, stream.Length)];
            var read = stream.Read(bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes, 0, read);
        }
        catch
        {
            // Any failure gives empty text, which Classify treats as Other.
            return "";
        }
    }

    private static string? ReadVersion(string text)
    {
        // Only the first match is used. For "OBS 30.1.2 (64-bit)" the capture stops before "(",
        // giving "30.1.2" after trimming.
        var match = ObsVersion.Match(text);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    /// <summary>
    /// The text after "Command Line Arguments:", or null when it is missing or blank.
    /// </summary>
    private static string? ReadArgs(string text)
    {
        var match = ObsArgs.Match(text);
        if (!match.Success) return null;
        // Trimming also removes a trailing '\r' left by CRLF line endings.
        var value = match.Groups[1].Value.Trim();
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// Holds the counts for the seven-day window; NewestUtc is null when no dump time was read.
    /// </summary>
    public readonly record struct CrashScan(int Audio, int Plugin, int Other, DateTimeOffset? NewestUtc);

    /// <summary>
    /// Text is empty, and the other fields are null, when no log could be found.
    /// </summary>
    public readonly record struct LogScan(string Text, DateTimeOffset? WrittenUtc, string? Version, string? Arguments);

    /// <summary>
    /// Compared against file-name stems without extensions, ignoring case.
    /// </summary>
    private static readonly HashSet<string> BundledPlugins = new(StringComparer.OrdinalIgnoreCase)
    {
        "obs-websocket", "win-wasapi", "win-capture", "win-dshow", "obs-ffmpeg", "obs-nvenc", "obs-qsv11",
        "obs-text", "obs-outputs", "obs-x264", "coreaudio-encoder", "obs-browser", "rtmp-services",
        "obs-transitions", "obs-filters", "image-source", "text-freetype2", "obs-vst", "decklink-output-ui",
        "decklink-captions", "aja-output-ui", "obs-websocket.dll",
    };

    /// <summary>
    /// Anchored at the start of a line. The hour may have any number of digits, while minutes and
    /// seconds must each have two.
    /// </summary>
    private static readonly Regex TimeStamp = new(@"^(\d+):(\d{2}):(\d{2})", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex ObsVersion = new(@"OBS\s+(\d+\.\d+[^\r\n(]*)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex ObsArgs = new(@"Command Line Arguments:\s*(.+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
}

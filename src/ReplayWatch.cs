namespace VelriFen.Setup.Core;

using System;
using System.IO;

/// <summary>What the helper can say about whether OBS's replay buffer is actually capturing.</summary>
public enum ReplayBufferState
{
    /// <summary>Not settled yet, so the absence of buffer lines can't be read as off.</summary>
    Unknown,
    On,
    Off,
}

/// <summary>
/// Reads the replay buffer's state from OBS's log. A log with no replay-buffer lines at all
/// only counts as off once the settle window has passed; before that it is unknown.
/// </summary>
public static class ReplayWatch
{
    public const string OffNotice = "Clips aren't recording: replay buffer is off.";
    public const string ClosedNotice = "OBS closed: clips paused";
    public const string RestartLabel = "Restart OBS";
    public const string StillOpenNotice = "OBS is still open, so a second copy was not started. Quit OBS, then press Restart OBS.";

    /// <summary>
    /// How long after attach before absence counts as off.
    /// </summary>
    public const int SettleMilliseconds = 8_000;

    /// <summary>
    /// Classifies a start/stop marker stream by which fired last. Failure lines count as
    /// stops because they're one - a buffer that couldn't start is not capturing.
    /// </summary>
    public static ReplayBufferState FromLog(string? log, bool settled)
    {
        // Null and empty are treated alike; whitespace-only text goes on to the search, finds no
        // marker and ends at the last return the same way.
        if (string.IsNullOrEmpty(log))
        {
            // No log text at all. Before the settle window we've simply not looked long
            // enough; after it, absence counts as off.
            return settled ? ReplayBufferState.Off : ReplayBufferState.Unknown;
        }

        // A start and a stop needle can never match at the same index, so these two never tie
        // unless both are -1.
        int lastOn = Last(log, "Replay Buffer Start", "Replay buffer started");
        int lastOff = Last(log, "Replay Buffer Stop", "Replay buffer stopped", "Failed to start replay", "failed to start output");

        // NVENC failure lines count as stops too, but only by position: a failure that came
        // before a later start does not make the buffer off.
        int lastFail = Last(log, "[NVENC] Test process failed", "NVENC not supported");
        // Example: start at 900, NVENC failure at 400, no stop: lastStop is 400, the later start
        // wins and the result is On.
        int lastStop = Math.Max(lastOff, lastFail);

        if (lastOn >= 0 && lastOn >= lastStop)
        {
            return ReplayBufferState.On;
        }
        if (lastStop >= 0 && lastStop > lastOn)
        {
            return ReplayBufferState.Off;
        }
        // Reached only when no start, stop or failure marker appears anywhere in the text.
        return settled ? ReplayBufferState.Off : ReplayBufferState.Unknown;
    }

    /// <summary>
    /// Largest index over all needles, so the marker written last wins whatever the needle order;
    /// -1 when none occurs, and matching ignores case.
    /// </summary>
    private static int Last(string log, params string[] needles)
    {
        int best = -1;
        foreach (string needle in needles)
        {
            int i = log.LastIndexOf(needle, StringComparison.OrdinalIgnoreCase);
            if (i > best)
            {
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// The tail of the newest log file. The head is skipped deliberately: the verdict rides on
    /// the end. Null when no log was found or it could not be read.
    /// </summary>
    public static string? ReadTail(string? configRoot, int maxChars = 262_144)
    {
        if (string.IsNullOrWhiteSpace(configRoot))
        {
            return null;
        }

        string logs = Path.Combine(configRoot, "logs");
        if (!Directory.Exists(logs))
        {
            return null;
        }

        FileInfo? newest = null;
        foreach (FileInfo file in new DirectoryInfo(logs).EnumerateFiles("*.txt"))
        {
            // Newest by last write time; on a tie the file enumerated first is kept.
            if (newest == null || file.LastWriteTimeUtc > newest.LastWriteTimeUtc)
            {
                newest = file;
            }
        }
        if (newest == null)
        {
            return null;
        }

        // ReadWrite sharing lets the open succeed while another process still has the log open for
        // writing.
        try
        {
            using FileStream stream = newest.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // Seeks by bytes: a 1,000,000-byte log with the default limit reads only its final
            // 262,144 bytes.
            if (stream.Length > maxChars)
            {
                stream.Seek(-maxChars, SeekOrigin.End);
            }
            using StreamReader reader = new(stream);
            return reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Other exception types are not caught and reach the caller.
            return null;
        }
    }
}

/// <summary>
/// The clips line, pure. The closed or buffer-off notice comes first and an extra
/// sentence, if any, is appended after it.
/// </summary>
public static class ClipNotice
{
    /// <param name="extra">A second sentence (the buffer verdict), or null for none.</param>
    public static string? Compose(bool showClosed, ReplayBufferState buffer, string? extra = null)
    {
        var lines = new System.Collections.Generic.List<string>();
        // Closed outranks buffer-off, so when both hold only the closed notice shows; Unknown adds
        // nothing.
        if (showClosed)
        {
            lines.Add(ReplayWatch.ClosedNotice);
        }
        else if (buffer == ReplayBufferState.Off)
        {
            lines.Add(ReplayWatch.OffNotice);
        }

        if (!string.IsNullOrWhiteSpace(extra))
        {
            lines.Add(extra.Trim());
        }

        // Never null: with no notice and no extra the join yields an empty string. Parts are
        // separated by one blank line.
        return string.Join(Environment.NewLine + Environment.NewLine, lines);
    }

    /// <summary>
    /// The one gate the Restart button passes through: offered when OBS has closed, or when
    /// it is running with the buffer off.
    /// </summary>
    public static bool OfferRestart(bool showClosed, bool recorderRunning, ReplayBufferState buffer)
    {
        // While OBS runs, only Off offers a restart; Unknown never does.
        return showClosed || (recorderRunning && buffer == ReplayBufferState.Off);
    }
}

using System.Globalization;

namespace VelriFen.Setup.Core;

// Checks a saved clip against its target length, using a frame count measured
// by a separate decoder pass, and works out an earlier start for saving again
// when the clip comes up short.
public static class FrameFloor
{
    // True when the clip holds at least the expected frames and, when audio is
    // required, at least the target duration of audio.
    public static bool Covers(int frames, double audioSeconds, double targetSeconds,
        double framesPerSecond, bool requireAudio)
    {
        if (frames < ClipTrim.ExpectedFrames(targetSeconds, framesPerSecond)) return false;
        // The 0.0005 s slack lets 9.9996 s of audio pass a 10 s target.
        if (requireAudio && audioSeconds + 0.0005 < targetSeconds) return false;
        return true;
    }

    // Moves the start back by the missing frames plus one, at the given rate
    // (60 when the rate is unknown). Never earlier than zero; rounded to 0.1 ms.
    public static double EarlierStart(double startSeconds, double framesPerSecond,
        int framesShort)
    {
        // Rates of 1 or less, including 0 and negatives, count as 60.
        var fps = framesPerSecond > 1 ? framesPerSecond : 60.0;
        // Example: start 5 s at 60 fps with 3 frames short gives 5 − 4/60 = 4.9333.
        var seconds = startSeconds - (Math.Max(0, framesShort) + 1) / fps;
        if (seconds < 0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) return 0;
        return Math.Round(seconds, 4, MidpointRounding.AwayFromZero);
    }

    // One `-progress` line from ffmpeg's reporting: `frame=` and `out_time_us=`.
    public readonly record struct Progress(int Frames, double OutSeconds);

    // Values that are not a number yet (such as `out_time_us=N/A`) are left
    // alone rather than read as zero.
    public static bool TryParseProgress(string? text, out Progress progress)
    {
        progress = default;
        if (string.IsNullOrEmpty(text)) return false;
        var frames = -1;
        // long.MinValue marks out_time_us as missing, which then reads as 0 seconds.
        var outMicros = long.MinValue;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("frame=", StringComparison.Ordinal))
            {
                // Later frame= lines overwrite earlier ones, so the last reported count wins.
                if (int.TryParse(line.AsSpan(6).Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var value)) frames = value;
            }
            else if (line.StartsWith("out_time_us=", StringComparison.Ordinal)
                && long.TryParse(line.AsSpan(12).Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var value))
            {
                outMicros = value;
            }
        }
        // Without a parseable frame= line there is no progress to report.
        if (frames < 0) return false;
        var seconds = outMicros == long.MinValue ? 0 : outMicros / 1_000_000.0;
        progress = new Progress(frames, seconds);
        return true;
    }

    // One decoder pass over the video stream only, reporting progress on stdout.
    public static string VideoArguments(string input)
        => "-nostdin -nostats -hide_banner -loglevel error -progress pipe:1 -i " + Quote(input)
            + " -map 0:v:0 -f null -";

    /// <summary>
    /// Quoted only when it contains a space, tab or quote. Embedded quotes are backslash-escaped.
    /// </summary>
    private static string Quote(string path)
        => path.IndexOfAny(new[] { ' ', '\t', '"' }) < 0
            ? path
            : "\"" + path.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
}

/*
 * Trims a clip to its final target seconds by planning and composing ffmpeg argument strings.
 * Build walks the frame timestamps and keyframe flags from ClipTrim.Timing to find the first frame
 * at the cut and the next keyframe, and returns either a Plan or a rejected Plan with a reason.
 * HeadArguments re-encodes the frames between those two points, and TailArguments stream-copies
 * from the keyframe on. MuxArguments reads a concat list, so the head and tail files must already
 * be written and listed through ConcatLine, and it can also take audio from the source.
 */
using System;
using System.Globalization;
using System.IO;

namespace VelriFen.Setup.Core;

// Cuts a clip to its last seconds: the frames before the first keyframe are
// re-encoded as a short head, the rest is stream-copied and joined behind it.
public static class SmartCut
{
    /// <summary>
    /// Caps the re-encoded head at fps times this many frames, checked in Build.
    /// </summary>
    public const int MaxHeadSeconds = 10;
    /// <summary>
    /// Constant quantizer for the re-encoded head under -rc constqp.
    /// </summary>
    public const int HeadQp = 23;

    /// <summary>
    /// Passed to -readrate on every source input, formatted with one decimal as "1.5".
    /// </summary>
    private const double ReadRate = 1.5;

    public static Plan Build(ClipTrim.Timing timing, double targetSeconds, double extraLeadSeconds = 0d)
    {
        double[] frameTimes = timing.FramePts;
        bool[] keyFlags = timing.FrameKeys;
        if (frameTimes == null || keyFlags == null || frameTimes.Length == 0 || keyFlags.Length != frameTimes.Length)
        {
            return Plan.Reject("no frame times");
        }

        if (targetSeconds <= 0d)
        {
            return Plan.Reject("unusable duration");
        }

        // A rate of 1 or less falls back to 60 fps, so frameDuration never divides by zero.
        double fps = timing.FramesPerSecond > 1d ? timing.FramesPerSecond : 60d;
        double frameDuration = 1d / fps;
        // The last timestamp plus one frame is the clip end; target and lead are taken off that,
        // then half a frame more so that rounding still includes a frame on the boundary. At 60
        // fps, last 29.99, target 10: 30.006667 - 10 - 0.008333 = 19.998333, so a frame at 20.0
        // starts the cut.
        double cutTime = frameTimes[frameTimes.Length - 1] + frameDuration - targetSeconds - Math.Max(0d, extraLeadSeconds) - frameDuration / 2d;

        int startIndex = -1;
        for (int i = 0; i < frameTimes.Length; i++)
        {
            // The tiny epsilon lets a timestamp equal to cutTime count despite float error.
            if (frameTimes[i] + 1e-09 >= cutTime)
            {
                startIndex = i;
                break;
            }
        }

        if (startIndex < 0)
        {
            return Plan.Reject("no frame at the cut");
        }

        int keyIndex = -1;
        // The search starts at the cut frame itself, so a keyframe there gives a head of zero
        // frames.
        for (int i = startIndex; i < frameTimes.Length; i++)
        {
            if (keyFlags[i])
            {
                keyIndex = i;
                break;
            }
        }

        if (keyIndex < 0)
        {
            return Plan.Reject("no keyframe after the cut");
        }

        int headFrames = keyIndex - startIndex;
        // The epsilon keeps a product such as 59.99999999 * 10 from flooring one frame short; at
        // 60 fps the cap is 600.
        int maxHeadFrames = (int)Math.Floor(fps * MaxHeadSeconds + 1e-06);
        if (headFrames > maxHeadFrames)
        {
            return Plan.Reject("head too long");
        }

        string profile = ProfileName(timing.AvcProfile);
        string level = LevelToken(timing.AvcLevel);
        // OutputFrames counts every frame from the cut frame to the end, head included.
        return new Plan(true, "smart-cut", frameTimes[startIndex], frameTimes[keyIndex], headFrames, frameTimes.Length - startIndex, profile, level, timing.Timescale);
    }

    public static bool SameHeaders(byte[] left, byte[] right)
    {
        // Null or empty arrays never match, even when both are empty.
        if (left == null || right == null || left.Length == 0 || right.Length == 0)
        {
            return false;
        }

        return left.AsSpan().SequenceEqual(right);
    }

    /// <summary>
    /// Maps H.264 profile_idc, with 66 as baseline, 77 as main and any other value as high.
    /// </summary>
    public static string ProfileName(int profileIdc)
    {
        switch (profileIdc)
        {
            case 66:
                return "baseline";
            case 77:
                return "main";
            default:
                return "high";
        }
    }

    /// <summary>
    /// Splits level_idc into digits, so 42 gives "4.2" and 31 gives "3.1"; zero or less defaults to
    /// "4.2".
    /// </summary>
    public static string LevelToken(int levelIdc)
    {
        if (levelIdc <= 0)
        {
            return "4.2";
        }

        int major = levelIdc / 10;
        int minor = levelIdc % 10;
        return major.ToString(CultureInfo.InvariantCulture) + "." + minor.ToString(CultureInfo.InvariantCulture);
    }

    public static string HeadArguments(double startSeconds, int headFrames, string profile, string level, int timescale, string input, string output)
    {
        string seek = SeekToken(startSeconds);
        string readRate = ReadRate.ToString("0.0", CultureInfo.InvariantCulture);
        string timescaleArgument = timescale > 0 ? " -video_track_timescale " + timescale.ToString(CultureInfo.InvariantCulture) : "";
        // The -ss before -i seeks the input, and -frames:v stops after exactly the head frames.
        return "-nostdin -nostats -hide_banner -loglevel error -y -readrate " + readRate + " -ss " + seek + " -i " + Quote(input)
            + " -map 0:v:0 -frames:v " + headFrames.ToString(CultureInfo.InvariantCulture)
            + " -an -c:v h264_nvenc -preset p5 -tune hq -rc constqp -qp " + HeadQp.ToString(CultureInfo.InvariantCulture)
            + " -profile:v " + profile + " -level " + level
            + " -bf 2 -b_ref_mode disabled -g 9999 -forced-idr 1 -pix_fmt yuv420p -fps_mode passthrough -color_primaries bt709 -color_trc bt709 -colorspace bt709 -color_range tv"
            + timescaleArgument + " -f mp4 " + Quote(output);
    }

    public static string TailArguments(double keyframeSeconds, int timescale, string input, string output)
    {
        string seek = SeekToken(keyframeSeconds);
        string readRate = ReadRate.ToString("0.0", CultureInfo.InvariantCulture);
        string timescaleArgument = timescale > 0 ? " -video_track_timescale " + timescale.ToString(CultureInfo.InvariantCulture) : "";
        // Seeking to the keyframe time lets the copy begin on that keyframe.
        return "-nostdin -nostats -hide_banner -loglevel error -y -readrate " + readRate + " -ss " + seek + " -i " + Quote(input)
            + " -map 0:v:0 -c copy -an" + timescaleArgument + " -f mp4 " + Quote(output);
    }

    public static string MuxArguments(double startSeconds, double targetSeconds, int audioBitrate, bool hasAudio, int timescale, string listPath, string source, string output)
    {
        string seek = SeekToken(startSeconds);
        string readRate = ReadRate.ToString("0.0", CultureInfo.InvariantCulture);
        string timescaleArgument = timescale > 0 ? " -video_track_timescale " + timescale.ToString(CultureInfo.InvariantCulture) : "";
        // With audio, the source is opened a second time at the cut start so its audio lines up
        // with the head; apad pads it with silence, and -t trims the output to the target length.
        string inputs = hasAudio
            ? " -readrate " + readRate + " -ss " + seek + " -i " + Quote(source) + " -map 0:v:0 -map 1:a:0 -af apad -c:a aac -b:a " + Bitrate(audioBitrate)
            : " -map 0:v:0";
        // Metadata comes from the source when it is an input, otherwise from the concat list.
        string metadata = hasAudio ? " -map_metadata 1" : " -map_metadata 0";
        return "-nostdin -nostats -hide_banner -loglevel error -y -f concat -safe 0 -i " + Quote(listPath) + inputs
            + " -c:v copy -t " + Duration(targetSeconds) + metadata
            + " -metadata encoding_tool=\"NVIDIA APP\"" + timescaleArgument + " -movflags +faststart -f mp4 " + Quote(output);
    }

    public static string ConcatLine(string path)
    {
        // Builds a concat list line: backslashes become slashes, and each single quote becomes
        // '\'' to close, escape and reopen the quoting, so C:\a's gives file 'C:/a'\''s'.
        string fullPath = Path.GetFullPath(path).Replace('\\', '/').Replace("'", "'\\''", StringComparison.Ordinal);
        return "file '" + fullPath + "'";
    }

    public static string SeekToken(double seconds)
    {
        // Negative, NaN and infinite values seek to zero.
        if (seconds < 0d || double.IsNaN(seconds) || double.IsInfinity(seconds))
        {
            return "0.000000";
        }

        // Floors to the microsecond rather than rounding, so 12.3456789 gives 12.345678 and never
        // lands after the frame.
        return (Math.Floor(seconds * 1e+06) / 1e+06).ToString("0.000000", CultureInfo.InvariantCulture);
    }

    private static string Duration(double seconds)
    {
        // Values within 1e-7 of a whole number print as integers, so 10.0 gives "10"; others keep
        // up to three decimals, as 7.25 gives "7.25".
        double rounded = Math.Round(seconds);
        if (Math.Abs(seconds - rounded) < 1e-07)
        {
            return ((int)rounded).ToString(CultureInfo.InvariantCulture);
        }

        return seconds.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private static string Bitrate(int bitrate)
    {
        // Zero or negative falls back to 256000, which prints as "256k"; 96500 stays "96500".
        if (bitrate <= 0)
        {
            bitrate = 256000;
        }

        if (bitrate % 1000 == 0)
        {
            return (bitrate / 1000).ToString(CultureInfo.InvariantCulture) + "k";
        }

        return bitrate.ToString(CultureInfo.InvariantCulture);
    }

    private static string Quote(string path)
    {
        // Only paths with a space, tab or double quote get quoted, with inner quotes
        // backslash-escaped.
        if (path.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
        {
            return path;
        }

        return "\"" + path.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }

    public readonly record struct Plan(bool Ok, string Reason, double StartSeconds, double KeyframeSeconds, int HeadFrames, int OutputFrames, string Profile, string Level, int Timescale)
    {
        public static Plan Reject(string reason)
        {
            // A rejected plan has a zero timescale, which the argument builders treat as leaving
            // out -video_track_timescale.
            return new Plan(false, reason, 0d, 0d, 0, 0, "high", "4.2", 0);
        }
    }
}

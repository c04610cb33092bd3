/*
 * Decides whether the NVENC hardware encoder may be used, based on the output of a test program
 * found beside the recorder executable, and counts encoder sessions from that same output.
 * NvencOutcome wraps one run and exposes AllowsNvenc and EncoderSessions through the static
 * helpers, while the Fixed probes hand back preset values through the probe interfaces.
 */
using VelriFen.AppCore;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace VelriFen.Setup.Core;

public static class NvencTest
{
    public const string ExeName = "obs-nvenc-test.exe";

    public static string? ExePath(string? recorderExe)
    {
        if (string.IsNullOrWhiteSpace(recorderExe)) return null;
        var dir = Path.GetDirectoryName(Path.GetFullPath(recorderExe));
        if (string.IsNullOrEmpty(dir)) return null;
        var candidate = Path.Combine(dir, ExeName);
        return File.Exists(candidate) ? candidate : null;
    }

    public const string X264Preset = "veryfast";
    public const string X264AdvancedId = "obs_x264";

    // A test that did not run blocks nothing; a failed run or output that
    // does not report support does.
    public static bool AllowsNvenc(NvencOutcome outcome)
    {
        if (!outcome.Ran) return true;
        if (outcome.ExitCode != 0) return false;
        return OutputAllows(outcome.Output);
    }

    public static bool OutputAllows(string? output)
    {
        // A false report is checked first, so output holding both "nvenc_supported=false" and
        // "nvenc_supported = TRUE" is refused; empty output, or output with neither line, is
        // refused too.
        if (string.IsNullOrWhiteSpace(output)) return false;
        if (Regex.IsMatch(output, @"nvenc_supported\s*=\s*false", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            return false;
        return Regex.IsMatch(output, @"nvenc_supported\s*=\s*true", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    // Sum of every encoder_sessions line in the output.
    public static int? ReadEncoderSessions(string? output)
    {
        // Example: lines "encoder_sessions=2" and "ENCODER_SESSIONS = 1" give 3, while output with
        // no such line gives null rather than 0.
        if (string.IsNullOrEmpty(output)) return null;
        var matches = Regex.Matches(
            output, @"encoder_sessions\s*=\s*(\d+)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (matches.Count == 0) return null;
        var total = 0;
        foreach (Match m in matches)
        {
            total += int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        }
        return total;
    }
}

public readonly record struct EncoderCheck(bool Rewrote, string Note, bool InstantReplay);

public readonly record struct ClipFace(
    ReplayBufferState Buffer,
    string EncoderNote,
    bool InstantReplay);

public readonly record struct NvencOutcome(bool Ran, int ExitCode, string Output)
{
    /// <summary>
    /// Ran is false, so AllowsNvenc lets NVENC through for this outcome.
    /// </summary>
    public static NvencOutcome NotRun() => new(false, 0, "");

    /// <summary>
    /// This output passes OutputAllows and has no sessions line, so EncoderSessions is null.
    /// </summary>
    public static NvencOutcome Supported() => new(true, 0, "nvenc_supported=true\n");

    public int? EncoderSessions => NvencTest.ReadEncoderSessions(Output);

    public bool AllowsNvenc => NvencTest.AllowsNvenc(this);
}

public sealed class FixedNvencProbe : INvencProbe
{
    public NvencOutcome Outcome { get; set; } = NvencOutcome.Supported();

    /// <summary>
    /// Ignores recorderExe and returns whatever Outcome holds at the time of the call.
    /// </summary>
    public NvencOutcome Probe(string recorderExe) => Outcome;
}

public sealed class FixedInstantReplayProbe : IInstantReplayProbe
{
    public bool? On { get; set; }

    /// <summary>
    /// Ignores encoderSessions; null stands for an unknown state.
    /// </summary>
    public bool? Read(int? encoderSessions) => On;
}

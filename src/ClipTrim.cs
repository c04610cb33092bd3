namespace VelriFen.Setup.Core;

/// <summary>
/// Trimming a saved clip to its chosen length.
/// </summary>
public static class ClipTrim
{
    /// <summary>
    /// A clip's video timing from its own index. Error is set, with no keyframes, when the file
    /// is left as it is.
    /// </summary>
    public readonly record struct Timing(
        double DurationSeconds,
        IReadOnlyList<double> KeyframeSeconds,
        string? Error,
        double VideoEndSeconds,
        double FramesPerSecond,
        bool HasAudio,
        int AudioBitrate,
        double AudioSeconds,
        double[]? FramePts = null,
        bool[]? FrameKeys = null,
        byte[]? AvcC = null,
        int AvcProfile = 0,
        int AvcLevel = 0,
        int Timescale = 0);

    /// <summary>
    /// The frames a clip of the target length holds at the given rate. Rates of 1 or less count
    /// as 60, as in SmartCut; the epsilon keeps 599.9999999 from flooring one frame short.
    /// </summary>
    public static int ExpectedFrames(double targetSeconds, double framesPerSecond)
    {
        var fps = framesPerSecond > 1 ? framesPerSecond : 60.0;
        return (int)Math.Floor(Math.Max(0, targetSeconds) * fps + 1e-06);
    }
}

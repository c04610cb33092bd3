namespace VelriFen.Setup.Core;

/// <summary>
/// The replay buffer's length and memory. The buffer holds a few seconds over the chosen length,
/// so a clip trimmed to that length still has it all. Its memory is sized from the canvas and
/// frame rate at a generous bitrate, so the clock and not a busy scene bounds a clip.
/// </summary>
public static class ReplayBudget
{
    public const int HeadroomSeconds = 5;

    /// <summary>Video bits per pixel per frame, above what the clip presets reach on a busy scene.</summary>
    public const double BitsPerPixel = 0.5;

    public const int AudioBitsPerSecond = 320_000;

    /// <summary>RecRBTime: for example, 120 gives 125.</summary>
    public static int WrittenSeconds(int seconds) => seconds + HeadroomSeconds;

    /// <summary>RecRBSize in MB: for example, 120 s at 1920x1080 and 60 fps gives 932.</summary>
    public static int Megabytes(int seconds, int width, int height, int fps)
    {
        var bitsPerSecond = (double)width * height * fps * BitsPerPixel + AudioBitsPerSecond;
        return (int)Math.Ceiling(bitsPerSecond * WrittenSeconds(seconds) / 8 / (1024 * 1024));
    }
}

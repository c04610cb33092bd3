namespace VelriFen.Setup.Core;

/// <summary>
/// The two output sizes clips are made at: 1080p and 720p.
/// </summary>
public static class ClipCanvas
{
    public static bool IsKnown(int width, int height) =>
        (width, height) is (1920, 1080) or (1280, 720);

    /// <summary>
    /// "1080p" or "720p"; any other size is shown as width x height.
    /// </summary>
    public static string Label(int width, int height) =>
        IsKnown(width, height) ? height + "p" : width + "x" + height;

    /// <summary>
    /// The size the recorder outputs for a canvas: a known size stays, a canvas smaller than
    /// 1080p in both directions is made 720p, and anything else, an unusable size included, 1080p.
    /// </summary>
    public static (int Width, int Height) OutputSize(int width, int height) =>
        IsKnown(width, height) ? (width, height)
        : width > 0 && height > 0 && width < 1920 && height < 1080 ? (1280, 720)
        : (1920, 1080);
}

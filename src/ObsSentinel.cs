using System.Globalization;

namespace VelriFen.Setup.Core;

/// <summary>
/// OBS's sentinel file is moved aside rather than deleted, so the evidence survives where
/// it was found.
/// </summary>
public static class ObsSentinel
{
    public const string FileName = ".sentinel";

    /// <returns>
    /// The path the folder's <see cref="FileName"/> was moved to, or null when there was none.
    /// </returns>
    public static string? MoveAside(string obsConfigDir, DateTimeOffset now)
    {
        // A blank folder and a missing file both give null, the same as nothing to move.
        if (string.IsNullOrWhiteSpace(obsConfigDir))
            return null;

        var sentinel = Path.Combine(obsConfigDir, FileName);
        if (!File.Exists(sentinel))
            return null;

        // UTC to the second, as 14 digits in yyyyMMddHHmmss order.
        var stamp = now.UtcDateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        var destination = Path.Combine(obsConfigDir, FileName + ".aside-" + stamp);
        // A second move within the same second adds the UTC ticks. If that name exists too,
        // File.Move throws.
        if (File.Exists(destination))
            destination = Path.Combine(obsConfigDir, FileName + ".aside-" + stamp + "-" + now.UtcTicks.ToString(CultureInfo.InvariantCulture));

        File.Move(sentinel, destination);
        return destination;
    }
}

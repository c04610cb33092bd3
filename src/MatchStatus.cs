/*
 * Snapshots shown to the user: MatchStatus sums up how the recorder's output path, replay setting
 * and watched folder line up, and LicenseSnapshot holds activation state. LicenseSnapshot.Missing
 * builds the state for a PC with no license file: not activated, a fixed message, and empty hint
 * and plan label.
 */
using VelriFen.AppCore;

namespace VelriFen.Setup.Core;

public sealed class MatchStatus
{
    public MatchLevel Level { get; init; }
    public string Summary { get; init; } = "";
    public bool PathsMatch { get; init; }
    public bool ReplayOn { get; init; }
    public bool FolderExists { get; init; }
    public bool UnderGallery { get; init; }
    public bool AutoDetectWouldBeGreen { get; init; }
    public string? RecorderPath { get; init; }
    public string? WatchPath { get; init; }
    public string? ProfileName { get; init; }
}

public sealed class LicenseSnapshot
{
    public bool Activated { get; init; }
    public string Message { get; init; } = "";
    public string Hint { get; init; } = "";
    public bool FilePresent { get; init; }
    public bool Announce { get; init; }
    public bool NeedsRenewal { get; init; }
    public string PlanLabel { get; init; } = "";

    public static LicenseSnapshot Missing() => new()
    {
        Activated = false,
        FilePresent = false,
        Message = "VelriFen Configurator is not activated on this PC. It uses its own key, sold separately from Testicle Bypass.",
    };
}

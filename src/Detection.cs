/*
 * Records that carry what detection found about installed recorders, their profiles and version,
 * plus the encoder decision and the request an apply works from. ObsVersion.Parse is the one piece
 * with logic: it pulls a major.minor.patch triple out of version text and returns null when the
 * text is empty or holds no such triple.
 */
using VelriFen.AppCore;
using System.Globalization;

namespace VelriFen.Setup.Core;

public readonly record struct ObsVersion(int Major, int Minor, int Patch)
{
    public override string ToString() => $"{Major}.{Minor}.{Patch}";

    // Reads the three numbers out of text such as "OBS Studio 30.1.2".
    public static ObsVersion? Parse(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // The pattern is case-sensitive and may match anywhere in the text: "OBS Studio 30.1.2"
        // and "OBS 29.0.0" both match, while "OBS Studio 30.1" has only two numbers and yields
        // null.
        var m = System.Text.RegularExpressions.Regex.Match(
            text, @"OBS(?:\s+Studio)?\s+(\d+)\.(\d+)\.(\d+)",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!m.Success) return null;
        // Each group is a digit run the regex has already checked, but a run too large for int
        // makes int.Parse throw rather than return null.
        return new ObsVersion(
            int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
            int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
            int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
    }
}

public sealed class RecorderInstall
{
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string? ExePath { get; init; }
    public string? ConfigRoot { get; init; }
    public bool Portable { get; init; }
    public bool ConfigExists { get; init; }
}

public sealed class RecorderProfile
{
    public string Name { get; init; } = "";
    public bool IsActive { get; init; }
    public string BasicIniPath { get; init; } = "";
}

public sealed class DetectionResult
{
    public DetectionKind Kind { get; init; }
    public string Note { get; init; } = "";
    /// <summary>
    /// Defaults to true, so a detection result that never sets it reports the replay buffer as
    /// available.
    /// </summary>
    public bool ReplayAvailable { get; init; } = true;

    public string? ConfigRoot { get; init; }
    public string? BasicIniPath { get; init; }

    public IReadOnlyList<RecorderInstall> Installs { get; init; } = Array.Empty<RecorderInstall>();
    public IReadOnlyList<RecorderProfile> Profiles { get; init; } = Array.Empty<RecorderProfile>();
    /// <summary>
    /// Can be null even when Profiles is filled, since the two are set independently.
    /// </summary>
    public string? ProfileName { get; init; }

    public string? RecordPath { get; init; }
    public bool ReplayOn { get; init; }
    public bool AdvancedMode { get; init; }
    public bool FilenameUsesSubdirs { get; init; }

    public bool ProfilePointerMatches { get; init; }
    public ObsVersion? Version { get; init; }
    public IReadOnlyList<string> LaunchExes { get; init; } = Array.Empty<string>();
}

public sealed class ConflictReport
{
    // What "all is fine" means as a value - built once, handed out everywhere.
    public static ConflictReport Empty { get; } = new();

    public IReadOnlyList<string> Lines { get; init; } = Array.Empty<string>();
    public bool GameBarEnabled { get; init; }
    public bool GameBarKnown { get; init; }
    public bool InstantReplaySuspected { get; init; }
    public bool InstantReplayKnown { get; init; }
}

public sealed class EncoderDecision
{
    public string Note { get; init; } = "";

    public bool Write { get; init; }

    public string? Id { get; init; }

    public bool WritePreset { get; init; }
    public bool WriteX264Preset { get; init; }

    public bool FellBack { get; init; }

    public string? AdvancedId { get; init; }
}

public sealed class ApplyRequest
{
    public string ConfigRoot { get; init; } = "";
    public string BasicIniPath { get; init; } = "";
    public string RequestedPath { get; init; } = "";
    public bool AcknowledgeCustomPath { get; init; }
    /// <summary>
    /// Defaults to a new ClipChoices, so a request built without it still carries a non-null set of
    /// clip choices.
    /// </summary>
    public ClipChoices Clip { get; init; } = new();

    public ObsVersion? Version { get; init; }

    public string? ProfileName { get; init; }
    public bool WriteProfilePointer { get; init; }
    public string? RecorderExe { get; init; }
    public string? CompanionExe { get; init; }
}

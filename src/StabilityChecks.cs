using System;
using System.Collections.Generic;

namespace VelriFen.Setup.Core;

/// <summary>
/// One line the health panel shows and the copyable report carries.
/// </summary>
public sealed class HealthItem
{
    public string Id { get; init; } = "";
    public HealthKind Kind { get; init; }
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";

    /// <summary>
    /// Null for lines without a fix.
    /// </summary>
    public string? FixId { get; init; }
}

/// <summary>
/// Everything the health panel knows, as plain values.
/// </summary>
public sealed class HealthSnapshot
{
    /// <summary>
    /// Has no default; left unset it is DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset Now { get; init; }

    // OBS
    public int ChosenSeconds { get; init; } = 120;
    public bool InstantReplayOn { get; init; }
    public bool InstantReplayKnown { get; init; }
    public bool GameBarOn { get; init; }
    public string? GameBarHotkey { get; init; }
    public bool DiscordClipsOn { get; init; }
    public string? DiscordHotkey { get; init; }
    public string? SaveKeyLabel { get; init; }
    public string? SaveKeyToken { get; init; }
    public bool SaveKeyBoundInFiveM { get; init; }
    public bool SaveKeyHasFreeAlternative { get; init; }
    public bool ObsRunning { get; init; }
    public bool SafeModeSentinel { get; init; }
    public bool SafeModeWindow { get; init; }

    // Replay
    public bool? ReplayRunning { get; init; }
    /// <summary>
    /// Null keeps a value that was never read apart from zero, the same as for ReplayRunning and
    /// FreeBytes.
    /// </summary>
    public int? ReplayAgeSeconds { get; init; }
    public long? FreeBytes { get; init; }

    // Focus-mute: whether the fix is applied, and whether it is switched on
    public bool FocusMuteFeatureOn { get; init; } = true;
    public bool? FocusMuteSettingOn { get; init; }

    // FiveM
    public bool FiveMRunning { get; init; }

    // Output folder and save listener
    public bool OutputKnown { get; init; }
    public bool OutputUnderNvidia { get; init; }
    public string? OutputPath { get; init; }
    public bool SaveListenerBlocked { get; init; }

    // Sound
    public int ObsHertz { get; init; } = AudioRates.ObsDefaultHertz;
    /// <summary>
    /// Empty by default rather than null, so it can be enumerated without a check.
    /// </summary>
    public IReadOnlyList<AudioRateReading> Audio { get; init; } = Array.Empty<AudioRateReading>();

    // Stability
    public StabilitySnapshot Stability { get; init; } = new();
}

public readonly record struct AudioRateReading(string Name, int? Hertz);

/// <summary>
/// The lines the health panel shows, and the text it copies.
/// </summary>
public sealed class HealthReport
{
    /// <summary>
    /// Both default to empty, so a report built with nothing set shows no lines and copies empty
    /// text.
    /// </summary>
    public IReadOnlyList<HealthItem> Items { get; init; } = Array.Empty<HealthItem>();
    public string CopyableText { get; init; } = "";
}

/*
 * Carries the stability readings as init-only properties, so the values are fixed once the object
 * is built and the evaluator only ever reads them.
 */
namespace VelriFen.Setup.Core;

/// <summary>
/// Everything the stability evaluator can see, read once, so the evaluator itself stays pure.
/// </summary>
public sealed class StabilitySnapshot
{
    public bool Hung { get; init; }
    /// <summary>
    /// Defaults to empty, so a snapshot built without it has no hang text to show.
    /// </summary>
    public string HungDetail { get; init; } = "";

    public int ObsProcessCount { get; init; }
    public bool ForeignPort { get; init; }

    public int AudioCrashes { get; init; }
    public int PluginCrashes { get; init; }
    public int OtherCrashes { get; init; }

    public string? ObsVersion { get; init; }
    public bool OutputOffRate { get; init; }
    public string OutputRateDetail { get; init; } = "";

    public bool Mic16k { get; init; }
    public bool AudioDefault { get; init; }
    /// <summary>
    /// Defaults to true, like ChimePresent below, so a snapshot that leaves this unset reports the
    /// item as present.
    /// </summary>
    public bool WebsocketPresent { get; init; } = true;
    public bool ChimePresent { get; init; } = true;
    public bool DeviceMissing { get; init; }
    public string MissingDevice { get; init; } = "";
    public bool DeviceTimingOn { get; init; }

    public string? LaunchArgs { get; init; }
    public string? ThirdPartyPlugins { get; init; }
    public bool SkipThirdPartyPlugins { get; init; }

    public int LagLines { get; init; }
    /// <summary>
    /// Kept as a double, so a log covering part of an hour keeps its fraction.
    /// </summary>
    public double LogHours { get; init; }
    public bool Windows10AppAudio { get; init; }
    public bool GameWindowKnown { get; init; }
    public bool GameWindowMatched { get; init; }
}

namespace VelriFen.Setup.Core;

/// <summary>
/// One audio device Windows can see, with its direction, whether it is a default, and its
/// sample rate.
/// </summary>
public sealed class AudioEndpoint
{
    /// <summary>
    /// Id and Name default to empty strings, not null, when not set.
    /// </summary>
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public bool Capture { get; init; }
    public bool Render { get; init; }
    public bool IsDefault { get; init; }
    /// <summary>Sample rate, or null when the device doesn't report one.</summary>
    public int? Hertz { get; init; }
}

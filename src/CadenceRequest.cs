namespace VelriFen.Setup.Core;

/// <summary>
/// What the Cadence shortcut needs: whether OBS hides behind the music-player widget, the two
/// programs, where the shortcut goes and the arguments it passes.
/// </summary>
public sealed class CadenceRequest
{
    public bool Enabled { get; init; }
    public string? RecorderExe { get; init; }
    public string? CompanionExe { get; init; }
    public string DesktopDirectory { get; init; } = "";
    public string DataDirectory { get; init; } = "";
    public string Arguments { get; init; } = "";
}

namespace VelriFen.Setup.Core;

/// <summary>
/// The folders the library reads and writes, handed in by the caller so nothing reads the
/// environment at call time.
/// </summary>
public sealed class SetupRoots
{
    /// <summary>%APPDATA%.</summary>
    public string AppData { get; init; } = "";
    /// <summary>%LOCALAPPDATA%.</summary>
    public string LocalAppData { get; init; } = "";
    public string ProgramFiles { get; init; } = "";
    public string ProgramFilesX86 { get; init; } = "";
    public string UserProfile { get; init; } = "";
    public string Videos { get; init; } = "";
    /// <summary>This app's own data folder: state, licence, backups, chime and setup.log.</summary>
    public string CompanionDir { get; init; } = "";
    /// <summary>The installed OBS copy's config folder, %APPDATA%\obs-studio.</summary>
    public string RecorderConfigRoot { get; init; } = "";
    /// <summary>Testicle Gaming's folder, holding its settings.ini.</summary>
    public string TesticleDir { get; init; } = "";
}

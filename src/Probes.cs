namespace VelriFen.Setup.Core;

// What the caller hands in: the windows app implements these on Windows itself.

public interface IProcessGate
{
    bool IsRecorderRunning();
}

public interface IGpuProbe
{
    GpuKind Detect();
}

public interface IConflictProbe
{
    ConflictReport Probe();
}

public interface IRecorderStartup
{
    void Apply(RecorderStartupRequest request);
}

/// <summary>
/// Creates or removes the Cadence shortcut. Returns a warning, or null.
/// </summary>
public interface ICadenceLook
{
    string? Apply(CadenceRequest request);
}

public interface INvencProbe
{
    NvencOutcome Probe(string recorderExe);
}

public interface IInstantReplayProbe
{
    /// <summary>Whether NVIDIA Instant Replay is on; null when unknown.</summary>
    bool? Read(int? encoderSessions);
}

/// <summary>
/// The licence server's three calls.
/// </summary>
public interface ILicenseApi
{
    LemonReply Activate(string licenseKey, string instanceName);
    LemonReply Validate(string licenseKey, string instanceId);
    void Deactivate(string licenseKey, string instanceId);
}

public interface IGameGate
{
    bool IsFiveMRunning();
}

public interface IAudioRateProbe
{
    /// <summary>The device's mix rate in hertz; null when unknown.</summary>
    int? MixHertz(string? deviceId);
}

public interface IAudioEndpoints
{
    bool TryList(out IReadOnlyList<AudioEndpoint> devices);
}

/// <summary>
/// The running OBS process, as the windows app sees it.
/// </summary>
public interface IObsRuntime
{
    DateTimeOffset? StartedUtc();
    /// <summary>True when OBS answers on its websocket and keeps writing its log.</summary>
    bool Ping(string? configRoot);
    int ProcessCount();
    /// <summary>True when another program holds the port.</summary>
    bool ForeignPort(int port);
    bool IsWindows10();
}

public interface IQuitHooks
{
    bool TryWebSocketQuit();
    void CloseMainWindow();
    bool WaitUntilStopped(int milliseconds);
    void ForceKill();
    bool MoveSentinelAside();
    void CloseCadenceAndRadio();
    void DisposeTrayIcon();
    void ReleaseInstance();
    void ReleaseHooks();
    void ExitProcess();
}

public interface IRecorderRestartHooks
{
    bool TryStopReplayAndExit();
    void CloseMainWindow();
    bool WaitUntilStopped(int milliseconds);
    void ForceKill();
    bool MoveSentinelAside();
}

/// <summary>
/// Writes a file's EncodedBy tag and returns what reads back.
/// </summary>
public interface IEncodedByStamp
{
    string? WriteAndReadBack(string path, string value);
}

/// <summary>
/// The processes holding a file open, for the retry notes.
/// </summary>
public interface IFileHolders
{
    IReadOnlyList<string> Describe(string path);
}

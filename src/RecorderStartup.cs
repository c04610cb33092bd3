namespace VelriFen.Setup.Core;

/// <summary>
/// The command-line arguments the recorder is started with.
/// </summary>
public static class LaunchPlan
{
    public static string Arguments(bool startReplayBuffer, bool skipThirdPartyPlugins = false)
    {
        // Always minimized to the tray. For example, Arguments(true, true) gives
        // "--minimize-to-tray --startreplaybuffer --only-bundled-plugins".
        var arg = startReplayBuffer ? "--minimize-to-tray --startreplaybuffer" : "--minimize-to-tray";
        if (skipThirdPartyPlugins) arg += " --only-bundled-plugins";
        return arg;
    }
}

/// <summary>
/// Whether the recorder starts with Windows, and how.
/// </summary>
public sealed class RecorderStartupRequest
{
    public bool Enabled { get; init; }
    public string Arguments { get; init; } = "";
    public string? ExePath { get; init; }
}

public sealed class MemoryRecorderStartup : IRecorderStartup
{
    public RecorderStartupRequest? Last { get; private set; }
    public int Calls { get; private set; }

    /// <summary>
    /// Keeps only the latest request, while Calls counts every call, including repeats.
    /// </summary>
    public void Apply(RecorderStartupRequest request)
    {
        Calls++;
        Last = request;
    }
}

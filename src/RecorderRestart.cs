namespace VelriFen.Setup.Core;

/// <summary>
/// Restarts OBS: it is asked to stop the replay buffer and exit first, its main window is
/// closed when that fails, and it is force-closed only when it does not stop in time.
///
/// The path records what it did, so a caller can tell which way OBS was stopped.
/// </summary>
public static class RecorderRestart
{
    /// <summary>
    /// Unlike QuitEverything, hooks are not null-checked and this app keeps running.
    /// </summary>
    public static RestartTrace Run(IRecorderRestartHooks hooks)
    {
        var usedWebSocket = hooks.TryStopReplayAndExit();
        var closedMainWindow = false;
        if (!usedWebSocket)
        {
            hooks.CloseMainWindow();
            closedMainWindow = true;
        }

        // The same 8-second grace as the quit path.
        var stopped = hooks.WaitUntilStopped(8_000);
        var forceKilled = false;
        var movedSentinel = false;
        if (!stopped)
        {
            hooks.ForceKill();
            forceKilled = true;
            movedSentinel = hooks.MoveSentinelAside();
            // A force kill gets a further 2 seconds, and Stopped reports this second wait.
            stopped = hooks.WaitUntilStopped(2_000);
        }

        return new RestartTrace
        {
            UsedWebSocket = usedWebSocket,
            ClosedMainWindow = closedMainWindow,
            ForceKilled = forceKilled,
            MovedSentinel = movedSentinel,
            Stopped = stopped
        };
    }
}

public sealed class RestartTrace
{
    public bool UsedWebSocket { get; init; }
    public bool ClosedMainWindow { get; init; }
    public bool ForceKilled { get; init; }
    public bool MovedSentinel { get; init; }
    public bool Stopped { get; init; }
}

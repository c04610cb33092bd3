namespace VelriFen.Setup.Core;

/// <summary>
/// Quit everything: one item on the tray's own menu that closes this app and OBS and leaves
/// both processes gone. OBS is asked to quit first, then its main window is closed, and it
/// is force-closed only when it does not stop in time.
/// </summary>
public static class QuitEverything
{
    public const string MenuLabel = "Quit everything";
    public const string ConfirmMessage = "Quit " + Product.Name + " and close OBS? Open it again any time to restart.";
    public const string QuitButton = "Quit";
    public const string CancelButton = "Cancel";
    public const int CloseWaitMilliseconds = 8_000;

    public static QuitTrace Run(bool confirmed, IQuitHooks? hooks)
    {
        // Unconfirmed or without hooks, nothing is touched and OBS keeps running.
        if (!confirmed || hooks is null)
            return new QuitTrace { Cancelled = true };

        var usedWebSocket = hooks.TryWebSocketQuit();
        var closedMainWindow = false;
        // The main window is closed only when the WebSocket quit was not used.
        if (!usedWebSocket)
        {
            hooks.CloseMainWindow();
            closedMainWindow = true;
        }

        // Waits up to 8 seconds, whichever way OBS was asked to quit.
        var stopped = hooks.WaitUntilStopped(CloseWaitMilliseconds);
        var forceKilled = false;
        var movedSentinel = false;
        if (!stopped)
        {
            hooks.ForceKill();
            forceKilled = true;
            // The sentinel is moved only after a force kill.
            movedSentinel = hooks.MoveSentinelAside();
        }

        // This app's own teardown runs only after OBS is handled, and ends with ExitProcess.
        hooks.CloseCadenceAndRadio();
        hooks.DisposeTrayIcon();
        hooks.ReleaseInstance();
        hooks.ReleaseHooks();
        hooks.ExitProcess();

        // The flags from ClosedSurfaces on are always true. This line is reached only if
        // ExitProcess returns.
        return new QuitTrace
        {
            UsedWebSocket = usedWebSocket,
            ClosedMainWindow = closedMainWindow,
            ForceKilled = forceKilled,
            MovedSentinel = movedSentinel,
            ClosedSurfaces = true,
            DisposedTray = true,
            ReleasedInstance = true,
            ReleasedHooks = true,
            Exited = true
        };
    }
}

/// <summary>
/// What the quit path did. Cancelled means the user did not confirm.
/// </summary>
public sealed class QuitTrace
{
    public bool Cancelled { get; init; }
    public bool UsedWebSocket { get; init; }
    public bool ClosedMainWindow { get; init; }
    public bool ForceKilled { get; init; }
    public bool MovedSentinel { get; init; }
    public bool ClosedSurfaces { get; init; }
    public bool DisposedTray { get; init; }
    public bool ReleasedInstance { get; init; }
    public bool ReleasedHooks { get; init; }
    public bool Exited { get; init; }
}

namespace VelriFen.Setup.Core.Tests;

// Quit and restart.
public class QuitTests
{
    /// <summary>Records every hook call, as the tray would make them.</summary>
    private sealed class Hooks : IQuitHooks, IRecorderRestartHooks
    {
        /// <summary>
        /// Each wait takes one queued result, and an empty queue throws. Tests queue exactly as
        /// many results as waits they expect.
        /// </summary>
        public bool WebSocketWorks;
        public Queue<bool> Stops = new();
        public List<string> Calls = new();

        public bool TryWebSocketQuit() { Calls.Add("websocket"); return WebSocketWorks; }
        /// <summary>
        /// Both quit attempts record "websocket", so the expected traces do not tell them apart.
        /// </summary>
        public bool TryStopReplayAndExit() { Calls.Add("websocket"); return WebSocketWorks; }
        public void CloseMainWindow() => Calls.Add("close");
        public bool WaitUntilStopped(int milliseconds) { Calls.Add("wait " + milliseconds); return Stops.Dequeue(); }
        public void ForceKill() => Calls.Add("kill");
        public bool MoveSentinelAside() { Calls.Add("sentinel"); return true; }
        public void CloseCadenceAndRadio() => Calls.Add("surfaces");
        public void DisposeTrayIcon() => Calls.Add("tray");
        public void ReleaseInstance() => Calls.Add("instance");
        public void ReleaseHooks() => Calls.Add("hooks");
        public void ExitProcess() => Calls.Add("exit");
    }

    [Fact]
    public void QuitEverythingClosesObsThenTheApp()
    {
        // The WebSocket quit stops OBS within the 8000 ms wait, so there is no close or kill. The
        // app's own teardown follows in this order.
        var hooks = new Hooks { WebSocketWorks = true, Stops = new Queue<bool>(new[] { true }) };
        var trace = QuitEverything.Run(true, hooks);
        Assert.True(trace.UsedWebSocket);
        Assert.False(trace.ForceKilled);
        Assert.Equal(new[] { "websocket", "wait 8000", "surfaces", "tray", "instance", "hooks", "exit" }, hooks.Calls);
    }

    [Fact]
    public void QuitForceKillsOnlyWhenObsDoesNotStop()
    {
        // When the WebSocket fails, the window is closed. After a failed wait comes the kill, then
        // the sentinel move.
        var hooks = new Hooks { Stops = new Queue<bool>(new[] { false }) };
        var trace = QuitEverything.Run(true, hooks);
        Assert.True(trace.ClosedMainWindow);
        Assert.True(trace.ForceKilled);
        Assert.True(trace.MovedSentinel);
        Assert.Equal(new[] { "websocket", "close", "wait 8000", "kill", "sentinel" }, hooks.Calls.Take(5));

        var untouched = new Hooks();
        // Without consent, or without hooks, the run is cancelled and no hook is called.
        Assert.True(QuitEverything.Run(false, untouched).Cancelled);
        Assert.Empty(untouched.Calls);
        Assert.True(QuitEverything.Run(true, null).Cancelled);
    }

    [Fact]
    public void RestartWaitsAgainAfterAForceKill()
    {
        // After a kill, restart waits once more, for 2000 ms.
        var hooks = new Hooks { Stops = new Queue<bool>(new[] { false, true }) };
        var trace = RecorderRestart.Run(hooks);
        Assert.True(trace.ForceKilled);
        Assert.True(trace.Stopped);
        Assert.Equal(new[] { "websocket", "close", "wait 8000", "kill", "sentinel", "wait 2000" }, hooks.Calls);
    }

    [Fact]
    public void ShutdownShowsTheWindowBeforeWaiting()
    {
        var calls = new List<string>();
        // The style and show steps come before the 300 ms wait.
        RecorderShutdown.PrepareWindow(() => calls.Add("style"), () => calls.Add("show"), ms => calls.Add("wait " + ms));
        Assert.Equal(new[] { "style", "show", "wait 300" }, calls);
    }

    [Fact]
    public void ConfiguratorExitSignalsOnlyARunningCopy()
    {
        var signals = 0;
        // When nothing is running, no signal is sent and the result counts as exited.
        var gone = ConfiguratorExit.Request(() => false, () => signals++, _ => false);
        Assert.True(gone.Exited);
        Assert.Equal(0, signals);

        // A running copy gets one signal. If it stays, OBS is reported as left running.
        var stuck = ConfiguratorExit.Request(() => true, () => signals++, _ => false);
        Assert.False(stuck.Exited);
        Assert.True(stuck.LeftObsRunning);
        Assert.Equal(1, signals);
    }

    [Fact]
    public void SentinelIsMovedAsideWithAStamp()
    {
        using var tree = new TempTree();
        // The stamp is in UTC: 10:05:09 at +02:00 gives 20261214080509.
        var now = new DateTimeOffset(2026, 12, 14, 10, 5, 9, TimeSpan.FromHours(2));
        // With no sentinel there is nothing to move, so the result is null.
        Assert.Null(ObsSentinel.MoveAside(tree.Root, now));

        tree.File(".sentinel");
        var first = ObsSentinel.MoveAside(tree.Root, now);
        Assert.Equal(tree.Path(".sentinel.aside-20261214080509"), first);
        tree.File(".sentinel");
        // A second move with the same stamp gets the UTC ticks appended.
        var second = ObsSentinel.MoveAside(tree.Root, now);
        Assert.Equal(tree.Path(".sentinel.aside-20261214080509-" + now.UtcTicks), second);
        Assert.False(File.Exists(tree.Path(".sentinel")));
    }
}

namespace VelriFen.Setup.Core;

/// <summary>
/// Asks the configurator running from this root, if there is one, to leave, and waits
/// until it has. The recorder stays running.
///
/// The request is a named event the configurator listens for. An instance that is not
/// running is reported as gone rather than waited on, so nothing pays this wait.
/// </summary>
public static class ConfiguratorExit
{
    public const string Argument = "--quit";
    public const string EventName = "Local\\VelriFenConfig.Quit";
    public const int WaitMilliseconds = 8000;

    public readonly record struct Outcome(bool Exited, bool LeftObsRunning, bool Forced);

    public static Outcome Request()
    {
        return Request(() => InstanceLaunch.MutexIsHeld("Local\\VelriFenConfig"),
            () => InstanceLaunch.Signal(EventName), WaitUntilFree);
    }

    /// <summary>
    /// The request as a seam, so it can be tested without a configurator.
    /// Signalling is only done while one is running; the wait is bounded and reports
    /// whether the configurator left within it.
    /// </summary>
    public static Outcome Request(Func<bool> copyIsRunning, Action signal, Func<int, bool> waitUntilExited)
    {
        // A configurator that is not running counts as exited, and no signal is sent.
        if (!copyIsRunning()) return new Outcome(Exited: true, LeftObsRunning: true, Forced: false);
        signal();
        var left = waitUntilExited(WaitMilliseconds);
        // Forced is always false on this path because the configurator is only asked to leave.
        return new Outcome(left, LeftObsRunning: true, Forced: false);
    }

    /// <summary>Polls rather than waiting on the handle: the caller's own instance mutex can be held by this process as well.</summary>
    private static bool WaitUntilFree(int milliseconds)
    {
        // TickCount64 is unaffected by wall-clock changes, so the wait is neither stretched nor
        // cut short.
        var end = Environment.TickCount64 + milliseconds;
        while (Environment.TickCount64 < end)
        {
            if (!InstanceLaunch.MutexIsHeld("Local\\VelriFenConfig")) return true;
            System.Threading.Thread.Sleep(100);
        }
        // One last check after the deadline, so a release during the final 100 ms sleep still
        // counts as exited.
        return !InstanceLaunch.MutexIsHeld("Local\\VelriFenConfig");
    }
}

/// <summary>
/// The seam the installation scripts call before they replace anything, so that the step
/// exists once and is the same for every kind of update.
///
/// It asks rather than reaches: the configurator answers by closing itself and leaving
/// the recorder running, and the outcome tells the caller whether it left in time.
/// </summary>
public static class ConfiguratorUpdate
{
    public static ConfiguratorExit.Outcome StopBeforeReplacingFiles()
    {
        return ConfiguratorExit.Request();
    }
}

namespace VelriFen.Setup.Core;

// Quitting the recorder while it was minimized out of sight is not a safe save
// point, so it is shown again and given time before it is asked to quit.
public static class RecorderShutdown
{
    /// <summary>
    /// The bounded time, in milliseconds, that wait gives Qt once the window is visible.
    /// </summary>
    public const int VisibleMilliseconds = 300;

    // Restore the title and window style first, then visibility, then give Qt
    // a bounded turn.
    public static void PrepareWindow(Action restoreStyleAndTitle, Action showUnminimized,
        Action<int> wait)
    {
        restoreStyleAndTitle();
        showUnminimized();
        wait(VisibleMilliseconds);
    }
}

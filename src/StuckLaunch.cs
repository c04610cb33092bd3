namespace VelriFen.Setup.Core;

/// <summary>
/// When a second launch finds a copy that started but stopped answering, the user gets a
/// straight way out: close it and start fresh, instead of a dead end with "already running".
/// This is the pure part, so the rule is tested without starting a window.
/// </summary>
public static class StuckLaunch
{
    /// <summary>Long enough for a copy that is slow rather than stuck. A copy that has lost
    /// its UI will not answer at all, and the user decides.</summary>
    public const int AckWaitMilliseconds = 2_000;

    /// <summary>
    /// ExeName without its ".exe", the form process names take.
    /// </summary>
    public const string ProcessName = "VelriFenConfig";

    public const string Message = Product.Name + " is already open, but it isn't responding. Close it and start fresh?";
    public const string StartFreshButton = "Start fresh";
    public const string CancelButton = "Cancel";

    public enum Decision
    {
        /// <summary>Nobody holds the mutex: this launch runs.</summary>
        Start,

        /// <summary>Another copy answered, so the poke reached a live window.</summary>
        HandOff,

        /// <summary>Another copy is there and silent: offer to close it.</summary>
        OfferFreshStart
    }

    /// <summary>
    /// Owning the mutex wins, whatever the acknowledgement says.
    /// </summary>
    public static Decision Decide(bool ownsMutex, bool acknowledged) =>
        ownsMutex ? Decision.Start : acknowledged ? Decision.HandOff : Decision.OfferFreshStart;

    /// <summary>
    /// The other copies of this exe: never this one and never the same process twice.
    /// </summary>
    public static IReadOnlyList<int> PidsToClose(int currentPid, IEnumerable<int> sameExePids)
    {
        // Keeps first-seen order and drops non-positive pids, this process and repeats. Current 10
        // with [10, 7, 0, 7, 12] gives [7, 12].
        var pids = new List<int>();
        foreach (var pid in sameExePids)
            if (pid > 0 && pid != currentPid && !pids.Contains(pid))
                pids.Add(pid);
        return pids;
    }

    /// <summary>
    /// Close the copies, then take the mutex. Nothing happens if the user said cancel.
    /// </summary>
    public static bool Replace(bool confirmed, IReadOnlyList<int> pids, Action<int> kill, Func<bool> tryAcquire)
    {
        if (!confirmed) return false;
        // Every pid is killed before the mutex is tried. A kill that throws ends the loop, and
        // tryAcquire is then never called.
        foreach (var pid in pids) kill(pid);
        // Also false when the mutex cannot be taken after the kills.
        return tryAcquire();
    }
}

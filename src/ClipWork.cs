namespace VelriFen.Setup.Core;

using System;
using System.Threading;

/// <summary>
/// Counts the clip operations in flight on this machine, so shutdown can wait for them
/// to finish before it goes on.
/// </summary>
public static class ClipWork
{
    /// <summary>
    /// Static, so one count is shared by every caller in the process.
    /// </summary>
    private static int _count;

    /// <summary>True while any clip operation is in flight.</summary>
    public static bool Busy => Volatile.Read(ref _count) != 0;

    /// <summary>
    /// Every Enter needs a matching Leave, or Busy stays true and WaitUntilIdle runs to its
    /// deadline.
    /// </summary>
    public static void Enter() => Interlocked.Increment(ref _count);

    public static void Leave() => Interlocked.Decrement(ref _count);

    /// <summary>
    /// Blocks until idle or until the deadline; a negative timeout uses IdleTimeoutMs.
    /// False when the deadline passed while still busy.
    /// </summary>
    public static bool WaitUntilIdle(int timeoutMs = -1)
    {
        int limit = timeoutMs >= 0 ? timeoutMs : IdleTimeoutMs;
        // TickCount64, not the wall clock: a clock set mid-operation cannot break this.
        long deadline = Environment.TickCount64 + limit;
        while (Busy)
        {
            if (Environment.TickCount64 >= deadline)
            {
                return false;
            }

            // Polls every 50 ms, so the return can trail going idle by about that much; a timeout
            // of 0 returns false at once if busy.
            Thread.Sleep(50);
        }

        return true;
    }

    /// <summary>
    /// Settable so tests don't have to wait the full 15s.
    /// </summary>
    public static int IdleTimeoutMs { get; set; } = 15_000;
}

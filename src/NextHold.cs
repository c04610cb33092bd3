/*
 * Tracks a hold that opens after 2000 milliseconds: Press starts it, Advance updates Progress from
 * the total time held, and Release or Reset end it.
 */
using System;

namespace VelriFen.Setup.Core;

public sealed class NextHold
{
    public const int OpenMilliseconds = 2000;

    public bool Holding { get; private set; }
    public bool Opened { get; private set; }
    public float Progress { get; private set; }

    public void Press()
    {
        Holding = true;
        Opened = false;
        Progress = 0f;
    }

    /// <summary>
    /// Takes total held time, not a delta: 500 gives Progress 0.25. Returns true only on the
    /// opening call.
    /// </summary>
    public bool Advance(int elapsedMilliseconds)
    {
        if (!Holding || Opened)
        {
            return false;
        }

        if (elapsedMilliseconds < 0)
        {
            elapsedMilliseconds = 0;
        }

        if (elapsedMilliseconds < OpenMilliseconds)
        {
            Progress = elapsedMilliseconds / (float)OpenMilliseconds;
            return false;
        }

        Progress = 1f;
        Opened = true;
        Holding = false;
        return true;
    }

    public bool Release()
    {
        // True only when an unopened hold is cancelled; opened holds keep Progress at 1.
        var shouldResetProgress = Holding && !Opened;
        Holding = false;
        if (!Opened)
        {
            Progress = 0f;
        }

        return shouldResetProgress;
    }

    public void Reset()
    {
        Holding = false;
        Opened = false;
        Progress = 0f;
    }
}

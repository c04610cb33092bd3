/*
 * Run makes up to Attempts write-and-read-back tries through IEncodedByStamp. It pauses before
 * each try with the matching DelayBeforeAttempt entry, passed to the caller's sleep action. It
 * returns on the first exact read-back match. Every note (holder snapshots, exception type names,
 * misses) goes into one list, and that list becomes Outcome.Detail, joined with "; ".
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace VelriFen.Setup.Core
{
    /// <summary>
    /// Writes a clip's EncodedBy stamp and reads it back, retrying with growing,
    /// jittered delays. The file's holders are noted before attempts three and
    /// five, and a final wait follows when every attempt missed.
    /// </summary>
    public static class StampRetry
    {
        public readonly record struct Outcome(bool Ok, int AttemptsUsed, string Detail);

        public const int Attempts = 5;
        public const int FinalWaitMilliseconds = 1600;

        /// <summary>
        /// Indexed by attempt minus one: attempt 1 runs at once, then 100, 200, 400 and 800 ms,
        /// which is 1500 ms of base delay before the final wait.
        /// </summary>
        public static readonly int[] DelayBeforeAttempt = { 0, 100, 200, 400, 800 };

        public static int WithJitter(int delayMs, double zeroToOne)
        {
            var clamped = Math.Clamp(zeroToOne, 0.0, 1.0);
            // The factor spans 0.8 to 1.2, so 400 ms becomes 320 at 0.0, 400 at 0.5 and 480 at
            // 1.0; clamping keeps out-of-range inputs inside that band.
            var factor = 0.8 + (0.4 * clamped);
            return (int)Math.Round(delayMs * factor, MidpointRounding.AwayFromZero);
        }

        public static void DefaultSleep(int milliseconds)
        {
            if (milliseconds <= 0)
                return;

            Thread.Sleep(WithJitter(milliseconds, Random.Shared.NextDouble()));
        }

        public static Outcome Run(string path, string value, IEncodedByStamp stamp, IFileHolders holders, Action<int> sleep)
        {
            // Only DefaultSleep adds jitter; a supplied action receives the plain delay values.
            sleep ??= DefaultSleep;
            var missed = new List<string>();

            for (var attempt = 1; attempt <= Attempts; attempt++)
            {
                if (attempt == 3 || attempt == 5)
                {
                    IReadOnlyList<string> before;
                    try
                    {
                        // A null holders source is recorded as "none"; a throwing Describe is
                        // recorded by exception type name and the attempt still runs.
                        before = holders?.Describe(path) ?? Array.Empty<string>();
                    }
                    catch (Exception exception)
                    {
                        before = new[] { exception.GetType().Name };
                    }

                    missed.Add($"holders before {attempt}: {(before.Count == 0 ? "none" : string.Join(", ", before))}");
                }

                var delay = DelayBeforeAttempt[attempt - 1];
                if (delay > 0)
                    sleep(delay);

                string changed = null;
                try
                {
                    // A throw leaves changed null, so that attempt logs both its exception note
                    // and a "missed" note.
                    changed = stamp.WriteAndReadBack(path, value);
                }
                catch (Exception exception)
                {
                    missed.Add($"attempt {attempt} {exception.GetType().Name}");
                }

                // Success needs a case-sensitive exact match with the written value.
                if (string.Equals(changed, value, StringComparison.Ordinal))
                    return new Outcome(true, attempt, string.Join("; ", missed));

                missed.Add($"attempt {attempt} missed");
            }

            // This wait always happens after five misses, and AttemptsUsed then reports 5.
            sleep(FinalWaitMilliseconds);
            return new Outcome(false, Attempts, string.Join("; ", missed));
        }
    }
}

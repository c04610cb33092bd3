/*
 * Decides, from whether the replay buffer is active, whether the websocket identified, and the
 * milliseconds elapsed, to keep waiting, report ready, or fail with support text naming which
 * condition was missing.
 */
namespace VelriFen.Setup.Core
{
    public static class ApplyHandoff
    {
        public const int TimeoutMilliseconds = 20000;

        public readonly record struct Decision(bool Waiting, bool Ready, string Error);

        public static Decision Decide(bool bufferActive, bool socketIdentified, int elapsedMs)
        {
            // Readiness needs both flags and is checked first, so it wins even past the timeout.
            if (bufferActive && socketIdentified)
            {
                return new Decision(false, true, null);
            }

            // Inclusive bound: 20000 ms fails, 19999 ms keeps waiting.
            if (elapsedMs >= TimeoutMilliseconds)
            {
                return new Decision(
                    false,
                    false,
                    Copyable(bufferActive, socketIdentified));
            }

            return new Decision(true, false, null);
        }

        public static string Copyable(bool bufferActive, bool socketIdentified)
        {
            string socket = socketIdentified
                ? "The websocket identified."
                : "The websocket was not identified.";
            string buffer = bufferActive
                ? "The replay buffer is active."
                : "The replay buffer is not active.";
            return "OBS did not come back ready within 20 seconds. "
                + socket + " " + buffer + "\r\nTesticle Bypass 2.0.0";
        }
    }
}

using System;

namespace VelriFen.Setup.Core
{
    /// <summary>Interprets OBS WebSocket's replay-buffer state response.
    /// A successful request type is not enough; the status says whether the
    /// buffer is actually active.</summary>
    public static class ReplayBufferStatus
    {
        public static bool? ReadOutputActive(string message)
        {
            // A message for any other request gives null rather than false.
            if (string.IsNullOrEmpty(message)
                || !message.Contains(
                    "GetReplayBufferStatus",
                    StringComparison.Ordinal))
            {
                return null;
            }

            // This is plain text matching, not JSON parsing. Only zero or one space after the
            // colon is recognised, and any other spacing gives null.
            if (message.Contains("\"outputActive\":true", StringComparison.Ordinal)
                || message.Contains("\"outputActive\": true", StringComparison.Ordinal))
            {
                return true;
            }

            if (message.Contains("\"outputActive\":false", StringComparison.Ordinal)
                || message.Contains("\"outputActive\": false", StringComparison.Ordinal))
            {
                return false;
            }

            // Null when the field is missing or formatted some other way.
            return null;
        }
    }
}

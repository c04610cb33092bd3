/*
 * Gives a stepped retry delay and fixed log messages for websocket connection events on a port.
 */
using System.Globalization;

namespace VelriFen.Setup.Core;

public static class SocketLog
{
    /// <summary>
    /// Attempt 0 or below waits 1000 ms, attempt 1 waits 2000, attempt 2 waits 4000, and every
    /// later attempt waits 5000.
    /// </summary>
    public static int DelayMilliseconds(int attempt)
    {
        if (attempt <= 0)
        {
            return 1000;
        }

        if (attempt == 1)
        {
            return 2000;
        }

        if (attempt == 2)
        {
            return 4000;
        }

        return 5000;
    }

    public static string Connecting(int port)
    {
        return "websocket: connecting port " + port.ToString(CultureInfo.InvariantCulture);
    }

    public static string Connected(int port)
    {
        return "websocket: connected port " + port.ToString(CultureInfo.InvariantCulture);
    }

    public static string Disconnected(int port)
    {
        return "websocket: disconnected port " + port.ToString(CultureInfo.InvariantCulture);
    }

    public static string Failed(int port)
    {
        return "websocket: connect failed port " + port.ToString(CultureInfo.InvariantCulture);
    }
}

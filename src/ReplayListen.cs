using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelriFen.Setup.Core;

// Requests sent to OBS over obs-websocket: save the replay buffer on a key press,
// or set a profile parameter.
//
// Repeated key downs within the debounce window are swallowed, counted from the
// last press that fired.
public static class ReplayListen
{
    /// <summary>
    /// Last fire at 10000 ms: a press at 11400 is swallowed and one at 11500 fires.
    /// </summary>
    public const int DebounceMilliseconds = 1500;

    // Fires on a fresh key down only, never on auto-repeat or within the debounce window.
    public static bool ShouldFire(bool down, bool repeat, long lastFireMs, long nowMs) =>
        down && repeat is false && (lastFireMs <= 0 || nowMs - lastFireMs >= DebounceMilliseconds);

    /// <summary>
    /// op 6 is an obs-websocket request. The id goes through the serializer so quotes in it are
    /// escaped.
    /// </summary>
    public static string SaveRequest(string requestId) =>
        "{\"op\":6,\"d\":{\"requestType\":\"SaveReplayBuffer\",\"requestId\":" +
        JsonSerializer.Serialize(requestId) + "}}";

    // Sets one profile parameter through the running OBS.
    public static string SetProfileParameter(string category, string name, string value, string requestId)
    {
        // The value is always sent as a JSON string, even when it holds hotkey JSON itself.
        var data = new JsonObject
        {
            ["parameterCategory"] = category,
            ["parameterName"] = name,
            ["parameterValue"] = value
        };

        var envelope = new JsonObject
        {
            ["op"] = 6,
            ["d"] = new JsonObject
            {
                ["requestType"] = "SetProfileParameter",
                ["requestId"] = requestId,
                ["requestData"] = data
            }
        };

        return envelope.ToJsonString();
    }
}

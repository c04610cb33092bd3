/*
 * Builds the obs-websocket Identify message, derives its authentication string, and reads a Hello
 * to tell whether one is needed. MakeAuthentication returns a base64 string, and IdentifyMessage
 * places any non-empty string it is given in the "authentication" field.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VelriFen.Setup.Core;

public static class ObsWebSocketAuth
{
    /// <summary>
    /// A single-bit value, 64, that can be OR-ed with other bits into the eventSubscriptions mask.
    /// </summary>
    public const int OutputEvents = 1 << 6;

    public static string IdentifyMessage(string? authentication, int eventSubscriptions)
    {
        var subscriptions = eventSubscriptions.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Null or empty authentication leaves the field out entirely instead of sending an empty
        // string.
        if (string.IsNullOrEmpty(authentication))
            return "{\"op\":1,\"d\":{\"rpcVersion\":1,\"eventSubscriptions\":" + subscriptions + "}}";

        // Serializing the string yields a quoted, escaped JSON literal, so quotes or backslashes
        // in it cannot break the hand-built message.
        var escaped = JsonSerializer.Serialize(authentication);
        return "{\"op\":1,\"d\":{\"rpcVersion\":1,\"authentication\":" + escaped + ",\"eventSubscriptions\":" + subscriptions + "}}";
    }

    public static string MakeAuthentication(string password, string salt, string challenge)
    {
        // Two rounds: base64 of SHA-256 over UTF-8 password plus salt, then base64 of SHA-256 over
        // that text plus the challenge.
        var secret = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password + salt)));
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(secret + challenge)));
    }

    /// <summary>A Hello with no authentication object needs no password at all. When unsure, ask.</summary>
    public static bool HelloNeedsPassword(string helloJson)
    {
        if (string.IsNullOrWhiteSpace(helloJson))
            return true;
        try
        {
            using var doc = JsonDocument.Parse(helloJson);
            // Only a "d" object without an "authentication" object gives false; blank, unparseable
            // or shapeless input gives true.
            if (!doc.RootElement.TryGetProperty("d", out var data) || data.ValueKind != JsonValueKind.Object)
                return true;
            return data.TryGetProperty("authentication", out var authentication)
                   && authentication.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return true;
        }
    }
}

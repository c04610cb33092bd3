/*
 * Recognises an OBS WebSocket event announcing a saved replay and extracts the file path. TryPath
 * checks op, d, eventType, eventData and savedReplayPath in turn. It returns null at the first
 * part that is missing or of the wrong kind, and for blank or malformed JSON.
 */
using System.Text.Json;

namespace VelriFen.Setup.Core;

public static class ReplaySaved
{
    /// <summary>Resource path of a genuine ReplayBufferSaved event, otherwise null.</summary>
    public static string? TryPath(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // Only messages with op 5 count as events; every other opcode is ignored.
            if (!root.TryGetProperty("op", out JsonElement op) ||
                op.ValueKind != JsonValueKind.Number || op.GetInt32() != 5)
                return null;
            if (!root.TryGetProperty("d", out JsonElement d) || d.ValueKind != JsonValueKind.Object)
                return null;
            if (!d.TryGetProperty("eventType", out JsonElement type) ||
                type.ValueKind != JsonValueKind.String ||
                type.GetString() != "ReplayBufferSaved")
                return null;
            if (!d.TryGetProperty("eventData", out JsonElement data) || data.ValueKind != JsonValueKind.Object)
                return null;
            if (!data.TryGetProperty("savedReplayPath", out JsonElement path) ||
                path.ValueKind != JsonValueKind.String)
                return null;
            string? value = path.GetString();
            // A path that is present but empty or whitespace counts as no event.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (JsonException)
        {
            // Malformed JSON text gives null instead of an exception.
            return null;
        }
    }
}

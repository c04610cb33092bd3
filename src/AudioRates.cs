using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelriFen.Setup.Core;

public static class AudioRates
{
    public const int ObsDefaultHertz = 48000;

    // Names and kinds of every wasapi_* source in a scene file, in the order OBS
    // lists them. device_id is read when present; empty or absent means Default.
    public readonly record struct Source(string Name, string Kind, string? DeviceId);

    public static IReadOnlyList<Source> FromScene(string json)
    {
        var found = new List<Source>();
        // Never null: empty or unreadable input gives an empty list.
        if (string.IsNullOrWhiteSpace(json))
        {
            return found;
        }

        try
        {
            if (JsonNode.Parse(json) is not JsonObject root || root["sources"] is not JsonArray sources)
            {
                return found;
            }

            foreach (var node in sources)
            {
                if (node is not JsonObject source)
                {
                    continue;
                }

                var kind = source["id"]?.GetValue<string>() ?? "";
                // Ordinal and case-sensitive, so only lowercase "wasapi_" ids count.
                if (kind.StartsWith("wasapi_", StringComparison.Ordinal) is false)
                {
                    continue;
                }

                // A source without a name is listed under its kind.
                var name = source["name"]?.GetValue<string>() ?? kind;
                // Null when settings or device_id is absent, which counts as Default.
                var device = source["settings"]?["device_id"]?.GetValue<string>();
                found.Add(new Source(name, kind, device));
            }
        }
        catch (JsonException)
        {
            // Not a scene file we can read; return what was found so far.
            return found;
        }

        return found;
    }
}

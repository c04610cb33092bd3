using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelriFen.Setup.Core;

// The replay save hotkey lives in OBS's hotkey settings as one compact line, so
// adding it is not a plain ini edit. Each key in that object holds a list of
// bindings. We add ReplayBuffer.Save with the key the user chose and leave every
// other hotkey in that object alone.
public static class ReplayHotkey
{
    /// <summary>
    /// Name of the ini section in basic.ini; Entry is the key inside it.
    /// </summary>
    public const string Section = "Hotkeys";

    // OBS key name under Section [Hotkeys] holding the whole hotkey object.
    public const string Entry = "ReplayBuffer";

    /// <summary>
    /// Property name inside the JSON object, not the ini key. Entry names the whole line and
    /// SaveName names one member of it.
    /// </summary>
    public const string SaveName = "ReplayBuffer.Save";

    /// <summary>
    /// Write false means the ini line must stay as it is, and Value is then null. Malformed
    /// separates an unreadable line from a skip the user chose.
    /// </summary>
    public readonly record struct MergeResult(bool Write, string? Value, string Note, bool Malformed);

    public static MergeResult Merge(string? current, ClipChoices choices)
    {
        // Checked before parsing, so an unchanged choice never fails on a bad line.
        if (choices.SaveReplay.Writes is false)
        {
            return new MergeResult(false, null, "Save Replay was left unchanged.", false);
        }

        // For example "F12 and Mouse 4", or just "F12" when there is no extra combo.
        var note = choices.SaveReplayExtra.Writes
            ? $"{choices.SaveReplay.Label} and {choices.SaveReplayExtra.Label}"
            : choices.SaveReplay.Label;

        // A blank or absent line has no other hotkeys to keep, so a one-member object is enough.
        if (string.IsNullOrWhiteSpace(current))
        {
            var fresh = new JsonObject
            {
                [SaveName] = KeyBinds.BindingList(choices.SaveReplay, choices.SaveReplayExtra)
            };
            return new MergeResult(true, fresh.ToJsonString(), $"Save Replay set to {note}.", false);
        }

        JsonNode? parsed;
        try
        {
            // The text "null" parses to a null node and falls to the object check below, as does
            // an array or a string.
            parsed = JsonNode.Parse(current);
        }
        catch (JsonException)
        {
            return Malformed();
        }

        if (parsed is not JsonObject root)
        {
            return Malformed();
        }

        // JSON allows an empty list. Empty is the same as absent, so it must not
        // block the suggestion; only a real binding counts as already set.
        if (HasExisting(root[SaveName]) && choices.ReplaceExistingSaveReplay is false)
        {
            return new MergeResult(false, null, "Save Replay already has a key, so it was left in place.", false);
        }

        // Replaces the whole Save Replay list, so old extra combos go. Other members of root keep
        // their values.
        root[SaveName] = KeyBinds.BindingList(choices.SaveReplay, choices.SaveReplayExtra);
        var value = root.ToJsonString();
        if (value.Contains('\n') || value.Contains('\r'))
        {
            // JsonObject.ToJsonString escapes line breaks, but never emit one
            // into an ini line if a future System.Text.Json ever stopped.
            return Malformed();
        }

        return new MergeResult(true, value, $"Save Replay set to {note}.", false);
    }

    // What the file currently says Save Replay is, same field Merge looks at.
    public static KeyBind? ReadSave(string? current)
    {
        if (string.IsNullOrWhiteSpace(current))
        {
            return null;
        }

        try
        {
            // Only the first binding is read. Later combos are ignored here but shown by Describe.
            if (JsonNode.Parse(current) is not JsonObject root || root[SaveName] is not JsonArray array || array.Count is 0)
            {
                return null;
            }

            if (array[0] is not JsonObject binding)
            {
                return null;
            }

            var key = binding["key"]?.GetValue<string>() ?? "";
            if (key.Length is 0)
            {
                return null;
            }

            // An absent flag reads as false, which matches Item writing only true flags.
            var shift = binding["shift"]?.GetValue<bool>() ?? false;
            var control = binding["control"]?.GetValue<bool>() ?? false;
            var alt = binding["alt"]?.GetValue<bool>() ?? false;
            var command = binding["command"]?.GetValue<bool>() ?? false;
            // Writes is true so the result can go back into Merge as a choice.
            return new KeyBind
            {
                Writes = true,
                ObsKey = key,
                Shift = shift,
                Control = control,
                Alt = alt,
                Command = command,
                Label = ObsKeyMap.Format(key, shift, control, alt, command)
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // Plain words for what is or is not set so the dialog can say it up front.
    public static string Describe(string? current)
    {
        if (string.IsNullOrWhiteSpace(current))
        {
            return "No Save Replay key yet. F12 is suggested.";
        }

        JsonNode? parsed;
        try
        {
            parsed = JsonNode.Parse(current);
        }
        catch (JsonException)
        {
            return "Save Replay could not be read, so that line is left alone.";
        }

        if (parsed is not JsonObject root)
        {
            return "Save Replay could not be read, so that line is left alone.";
        }

        var save = root[SaveName];
        if (HasExisting(save) is false)
        {
            return "No Save Replay key yet. F12 is suggested.";
        }

        // A non-array value still counts as set but cannot be listed.
        if (save is not JsonArray array)
        {
            return "Save Replay already has a key, so it stays unless you replace it.";
        }

        var combos = new List<string>();
        foreach (var node in array)
        {
            if (node is not JsonObject binding)
            {
                continue;
            }

            var key = Friendly(binding["key"]?.GetValue<string>() ?? "");
            // Each prefix goes in front of the last one, so all four flags on F12 read
            // "Win+Shift+Ctrl+Alt+F12".
            if (binding["alt"]?.GetValue<bool>() is true)
            {
                key = $"Alt+{key}";
            }
            if (binding["control"]?.GetValue<bool>() is true)
            {
                key = $"Ctrl+{key}";
            }
            if (binding["shift"]?.GetValue<bool>() is true)
            {
                key = $"Shift+{key}";
            }
            if (binding["command"]?.GetValue<bool>() is true)
            {
                key = $"Win+{key}";
            }
            if (key.Length > 0)
            {
                combos.Add(key);
            }
        }

        // Reached when no entry is an object with a key or a flag.
        if (combos.Count is 0)
        {
            return "Save Replay already has a key, so it stays unless you replace it.";
        }

        return $"Save Replay is already {string.Join(", ", combos)}. It stays unless you replace it.";
    }

    private static MergeResult Malformed() =>
        new(false, null, "Save Replay was left alone because that hotkey line was not a JSON object.", true);

    // True only when Save Replay holds at least one binding. A saved hotkey line can
    // carry an empty array instead of dropping the key; treat empty as unset so the
    // merge and the dialog always agree.
    private static bool HasExisting(JsonNode? save) =>
        save is not null && (save is not JsonArray array || array.Count > 0);

    // "OBS_KEY_F12" to "F12" for sentences written for a person, not OBS's internals.
    private static string Friendly(string key) =>
        key.StartsWith("OBS_KEY_", StringComparison.Ordinal) && key.Length > "OBS_KEY_".Length
            ? key["OBS_KEY_".Length..]
            : key;

    // The same line with Save Replay back to an empty list, for a reversal. Leaves
    // everything else exactly as found. Null when there is nothing to touch, so the
    // caller never writes JSON it did not parse.
    public static string? WithoutSave(string? current)
    {
        if (string.IsNullOrWhiteSpace(current))
        {
            return null;
        }

        JsonNode? parsed;
        try
        {
            parsed = JsonNode.Parse(current);
        }
        catch (JsonException)
        {
            return null;
        }

        // Nothing set, or not an object: returning null makes the caller skip the write.
        if (parsed is not JsonObject root || HasExisting(root[SaveName]) is false)
        {
            return null;
        }

        // Keeps the member as an empty list rather than removing it. HasExisting reads that as
        // unset, so a second call returns null.
        root[SaveName] = new JsonArray();
        var value = root.ToJsonString();
        // Null rather than a value that would split the ini line.
        return value.Contains('\n') || value.Contains('\r') ? null : value;
    }
}

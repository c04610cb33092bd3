/*
 * Translates between integer virtual-key codes and OBS key names of the form OBS_KEY_…, and builds
 * display labels. FromVirtualKey rejects a modifier pressed on its own, maps the code with
 * ToObsName, and packs the name, the modifier flags and a Format label into a KeyBind. VirtualKey
 * parses a name back to a code, so every code ToObsName maps comes back unchanged. Input that
 * cannot be mapped gives null or 0.
 */
using System.Globalization;

namespace VelriFen.Setup.Core;

public static class ObsKeyMap
{
    /// <summary>
    /// Codes 16–18, 91, 92 and 160–165 inclusive count as modifiers, so a modifier on its own never
    /// becomes the main key.
    /// </summary>
    public static bool IsModifier( int virtualKey) =>
        virtualKey is 16 or 17 or 18 or 91 or 92 or >= 160 and <= 165;

    /// <summary>
    /// Returns null for a modifier or an unnamed code; otherwise Writes is set and, for example,
    /// code 65 with control gives OBS_KEY_A labelled "Ctrl+A".
    /// </summary>
    public static KeyBind? FromVirtualKey(int virtualKey, bool shift, bool control, bool alt, bool command)
    {
        if (IsModifier(virtualKey))
            return null;
        string? obs = ToObsName(virtualKey);
        if (obs is null)
            return null;
        return new KeyBind
        {
            Writes = true,
            ObsKey = obs,
            Shift = shift,
            Control = control,
            Alt = alt,
            Command = command,
            Label = Format(obs, shift, control, alt, command),
        };
    }

    /// <summary>
    /// Fixed codes are matched first, then ranges. 112–135 become F1–F24, so 120 gives 120-112+1 =
    /// F9. 65–90 and 48–57 reuse the code as its character, so 65 is 'A'. 96–105 become NUM0–NUM9,
    /// and anything else is null.
    /// </summary>
    public static string? ToObsName(int virtualKey) => virtualKey switch
    {
        1 => "OBS_KEY_MOUSE1",
        2 => "OBS_KEY_MOUSE2",
        4 => "OBS_KEY_MOUSE3",
        5 => "OBS_KEY_MOUSE4",
        6 => "OBS_KEY_MOUSE5",
        8 => "OBS_KEY_BACKSPACE",
        9 => "OBS_KEY_TAB",
        13 => "OBS_KEY_RETURN",
        19 => "OBS_KEY_PAUSE",
        20 => "OBS_KEY_CAPSLOCK",
        145 => "OBS_KEY_SCROLLLOCK",
        32 => "OBS_KEY_SPACE",
        33 => "OBS_KEY_PAGEUP",
        34 => "OBS_KEY_PAGEDOWN",
        35 => "OBS_KEY_END",
        36 => "OBS_KEY_HOME",
        37 => "OBS_KEY_LEFT",
        38 => "OBS_KEY_UP",
        39 => "OBS_KEY_RIGHT",
        40 => "OBS_KEY_DOWN",
        45 => "OBS_KEY_INSERT",
        46 => "OBS_KEY_DELETE",

        >= 112 and <= 135 => "OBS_KEY_F" + (virtualKey - 112 + 1).ToString(CultureInfo.InvariantCulture),
        >= 65 and <= 90 => "OBS_KEY_" + (char)virtualKey,
        >= 48 and <= 57 => "OBS_KEY_" + (char)virtualKey,
        >= 96 and <= 105 => "OBS_KEY_NUM" + (virtualKey - 96).ToString(CultureInfo.InvariantCulture),

        _ => null,
    };

    /// <summary>
    /// Returns 0 for null, empty, unprefixed or unrecognised names.
    /// </summary>
    public static int VirtualKey(string obsKey)
    {
        if (string.IsNullOrEmpty(obsKey) || !obsKey.StartsWith("OBS_KEY_", StringComparison.Ordinal))
            return 0;
        // Drops the eight-character OBS_KEY_ prefix checked above.
        string name = obsKey[8..];

        if (name.Length == 1 && name[0] is >= 'A' and <= 'Z')
            return name[0];
        if (name.Length == 1 && name[0] is >= '0' and <= '9')
            return name[0];
        // NumberStyles.None rejects signs and spaces, so F5 gives 112+5-1 = 116, while F0 and F25
        // fall through to the table and return 0.
        if (name.Length >= 2 && name[0] == 'F' &&
            int.TryParse(name[1..], NumberStyles.None, CultureInfo.InvariantCulture, out int f) &&
            f is >= 1 and <= 24)
            return 112 + f - 1;
        // Only one digit after NUM is accepted: NUM7 gives 96+7 = 103.
        if (name.Length == 4 && name.StartsWith("NUM", StringComparison.Ordinal) && name[3] is >= '0' and <= '9')
            return 96 + (name[3] - '0');

        return name switch
        {
            "PAUSE" => 19,
            "SCROLLLOCK" => 145,
            "MOUSE1" => 1,
            "MOUSE2" => 2,
            "MOUSE3" => 4,
            "MOUSE4" => 5,
            "MOUSE5" => 6,
            "BACKSPACE" => 8,
            "TAB" => 9,
            "RETURN" => 13,
            "CAPSLOCK" => 20,
            "SPACE" => 32,
            "PAGEUP" => 33,
            "PAGEDOWN" => 34,
            "END" => 35,
            "HOME" => 36,
            "LEFT" => 37,
            "UP" => 38,
            "RIGHT" => 39,
            "DOWN" => 40,
            "INSERT" => 45,
            "DELETE" => 46,
            _ => 0,
        };
    }

    /// <summary>
    /// Works with or without the OBS_KEY_ prefix; names not listed, such as F5 or LEFT, are shown
    /// as they stand.
    /// </summary>
    public static string Format(string obsKey, bool shift, bool control, bool alt, bool command)
    {
        string name = obsKey.StartsWith("OBS_KEY_", StringComparison.Ordinal) ? obsKey[8..] : obsKey;
        // NUM followed by anything becomes "Num " plus the rest, so NUM3 shows as "Num 3".
        name = name switch
        {
            "CAPSLOCK" => "Caps Lock",
            "MOUSE1" => "Mouse 1",
            "MOUSE2" => "Mouse 2",
            "MOUSE3" => "Mouse 3",
            "MOUSE4" => "Mouse 4",
            "MOUSE5" => "Mouse 5",
            "PAGEUP" => "Page Up",
            "PAGEDOWN" => "Page Down",
            "SPACE" => "Space",
            "RETURN" => "Enter",
            "BACKSPACE" => "Backspace",
            "PAUSE" => "Pause",
            "SCROLLLOCK" => "Scroll Lock",
            _ => name.StartsWith("NUM", StringComparison.Ordinal) && name.Length > 3
                ? "Num " + name[3..]
                : name,
        };

        // Modifiers always come in the order Ctrl, Shift, Alt, Win, so control and shift with NUM3
        // give "Ctrl+Shift+Num 3".
        var parts = new List<string>();
        if (control)
            parts.Add("Ctrl");
        if (shift)
            parts.Add("Shift");
        if (alt)
            parts.Add("Alt");
        if (command)
            parts.Add("Win");
        parts.Add(name);
        return string.Join("+", parts);
    }
}

/*
 * Turns a chosen key into the hotkey data OBS stores. Binding and Label map each KeyChoice to an
 * OBS key name with an Alt flag, or to display text; unlisted values fall back to a blank key or
 * "unchanged". BindingList builds the JSON array for one hotkey from up to two KeyBind values, and
 * Item writes each one.
 */
using System.Text.Json.Nodes;

namespace VelriFen.Setup.Core;

public static class KeyBinds
{
    // OBS hotkey bindings are arrays of { key, shift, control, alt } objects.
    // Blank key means leave the preset alone.
    public static (string ObsKey, bool Alt) Binding(KeyChoice choice)
    {
        // AltF10 shares OBS_KEY_F10 with F10 and differs only by the Alt flag.
        return choice switch
        {
            KeyChoice.F12 => ("OBS_KEY_F12", false),
            KeyChoice.F8 => ("OBS_KEY_F8", false),
            KeyChoice.F9 => ("OBS_KEY_F9", false),
            KeyChoice.F10 => ("OBS_KEY_F10", false),
            KeyChoice.F11 => ("OBS_KEY_F11", false),
            KeyChoice.AltF10 => ("OBS_KEY_F10", true),
            KeyChoice.V => ("OBS_KEY_V", false),
            KeyChoice.C => ("OBS_KEY_C", false),
            KeyChoice.X => ("OBS_KEY_X", false),
            KeyChoice.CapsLock => ("OBS_KEY_CAPSLOCK", false),
            KeyChoice.Mouse4 => ("OBS_KEY_MOUSE4", false),
            KeyChoice.Mouse5 => ("OBS_KEY_MOUSE5", false),
            _ => ("", false)
        };
    }

    // Words for every caller that only needs to say which key was chosen.
    public static string Label(KeyChoice choice) =>
        choice switch
        {
            KeyChoice.F12 => "F12",
            KeyChoice.F8 => "F8",
            KeyChoice.F9 => "F9",
            KeyChoice.F10 => "F10",
            KeyChoice.F11 => "F11",
            KeyChoice.AltF10 => "Alt+F10",
            KeyChoice.V => "V",
            KeyChoice.C => "C",
            KeyChoice.X => "X",
            KeyChoice.CapsLock => "Caps Lock",
            KeyChoice.Mouse4 => "Mouse 4",
            KeyChoice.Mouse5 => "Mouse 5",
            _ => "unchanged"
        };

    public static JsonArray BindingArray(KeyChoice choice) =>
        BindingArray((KeyBind)choice);

    /// <summary>
    /// The single-binding form goes through BindingList with KeyBind.Unset as the second slot, so
    /// both forms share one writing path.
    /// </summary>
    public static JsonArray BindingArray(KeyBind bind) =>
        BindingList(bind, KeyBind.Unset);

    // Both combos at once, duplicates dropped.
    public static JsonArray BindingList(KeyBind first, KeyBind second)
    {
        var array = new JsonArray();
        if (first.Writes)
        {
            array.Add(Item(first));
        }
        // The second bind is added only when it writes and is not the same combo as the first, so
        // F12 chosen twice yields a one-item array.
        if (second.Writes && first.SameCombo(second) is false)
        {
            array.Add(Item(second));
        }
        return array;
    }

    private static JsonObject Item(KeyBind bind)
    {
        var item = new JsonObject();
        // Modifiers appear only when true, so a plain F12 bind serialises as
        // {"key":"OBS_KEY_F12"}.
        if (bind.Shift) item.Add("shift", true);
        if (bind.Control) item.Add("control", true);
        if (bind.Alt) item.Add("alt", true);
        if (bind.Command) item.Add("command", true);
        item.Add("key", bind.ObsKey);
        return item;
    }
}

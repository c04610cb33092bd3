using System;

namespace VelriFen.Setup.Core;

/// <summary>
/// A key combination as the recorder's hotkey settings store it, with the label the
/// screen shows for it.
/// </summary>
public sealed class KeyBind
{
    /// <summary>
    /// False for Unset and LeaveUnchanged, so SameCombo never matches either of them, not even
    /// against itself.
    /// </summary>
    public bool Writes { get; init; }
    public string ObsKey { get; init; } = "";
    public bool Shift { get; init; }
    public bool Control { get; init; }
    public bool Alt { get; init; }
    public bool Command { get; init; }
    public string Label { get; init; } = "Not set";

    /// <summary>
    /// Unset and LeaveUnchanged differ only in Label, so tell them apart by reference or by label.
    /// </summary>
    public static KeyBind Unset { get; } = new() { Label = "Not set" };

    /// <summary>The player asked not to change this entry.</summary>
    public static KeyBind LeaveUnchanged { get; } = new() { Label = "Leave unchanged" };

    public static KeyBind F12 { get; } = From(KeyChoice.F12);

    public static KeyBind Named(string obsKey, string label) => new()
    {
        Writes = true, ObsKey = obsKey, Label = label
    };

    /// <summary>
    /// Rebuilds a key from its stored key name, modifiers and label. An empty key name
    /// gives Unset; an empty label is formatted from the key and modifiers.
    /// </summary>
    public static KeyBind FromStored(string? obsKey, bool shift, bool control, bool alt, bool command, string? label)
    {
        // A blank key name returns the shared Unset and drops the modifiers and label.
        if (string.IsNullOrWhiteSpace(obsKey)) return Unset;
        return new KeyBind
        {
            Writes = true,
            ObsKey = obsKey,
            Shift = shift, Control = control, Alt = alt, Command = command,
            Label = string.IsNullOrWhiteSpace(label) ? ObsKeyMap.Format(obsKey, shift, control, alt, command) : label
        };
    }

    public static implicit operator KeyBind(KeyChoice choice) => From(choice);

    public static KeyBind From(KeyChoice choice)
    {
        if (choice == KeyChoice.Unset) return Unset;
        var (key, alt) = KeyBinds.Binding(choice);
        // Writes only when Binding gives a non-empty key name. Only Alt comes from the choice;
        // Shift, Control and Command stay false.
        return new KeyBind { Writes = key.Length > 0, ObsKey = key, Alt = alt, Label = KeyBinds.Label(choice) };
    }

    /// <summary>True when both would have OBS listen for the same combination.</summary>
    public bool SameCombo(KeyBind other) =>
        Writes && other.Writes &&
        string.Equals(ObsKey, other.ObsKey, StringComparison.Ordinal) &&
        Shift == other.Shift && Control == other.Control && Alt == other.Alt && Command == other.Command;
}

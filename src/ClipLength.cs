namespace VelriFen.Setup.Core;

/// <summary>How long the rolling replay runs — the &quot;Replay length&quot; choice, as menu rows. Exposed
/// as plain data so its labels are visible without WPF.</summary>
public static class ClipLength
{
    /// <summary>(Label, seconds) in order — shortest to longest.</summary>
    public static readonly (string Label, int Seconds)[] Options =
    {
        ("30 seconds clipping", 30),
        ("1 minute clipping", 60),
        ("2 minutes clipping", 120),
        ("3 minutes clipping", 180),
        ("5 minutes clipping", 300),
    };

    /// <summary>The row's label for a replay length, e.g. <c>120 → "2 minutes clipping"</c>. An unexpected
    /// value falls back to plain seconds so the screen's reserved label never shrinks awkwardly.</summary>
    public static string LabelFor(int seconds)
    {
        // The first row with matching seconds wins, so the order of Options only affects menu
        // order.
        foreach (var (label, s) in Options)
        {
            if (s == seconds) return label;
        }
        // Invariant culture keeps the digits unlocalised, for example 45 gives "45 seconds".
        return seconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + " seconds";
    }
}

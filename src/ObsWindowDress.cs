namespace VelriFen.Setup.Core;

using System;

/// <summary>
/// The window-tucking predicate. Only unowned top-level windows titled as the product or as
/// OBS qualify, never while OBS is asking a question about its own health, and a window
/// already tucked with its final title is not dressed a second time.
/// </summary>
public static class ObsWindowDress
{
    /// <param name="iconic">
    /// The caller's own call. A minimised window reports a tiny rect, so it qualifies on
    /// this flag instead of its size.
    /// </param>
    public static bool ShouldDress(string? title, bool owned, bool iconic, int width, int height)
    {
        // Owned windows never qualify, whatever their title.
        if (owned || string.IsNullOrWhiteSpace(title))
        {
            return false;
        }

        // OBS is asking about its last exit; leave that dialog alone.
        if (title.Contains("Safe Mode", StringComparison.OrdinalIgnoreCase)
            || title.Contains("unclean shutdown", StringComparison.OrdinalIgnoreCase)
            || title.Contains("Crash", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Checked after the health-dialog test, because a title starting with OBS and mentioning
        // Crash would otherwise pass here.
        if (!title.Equals("Cadence", StringComparison.OrdinalIgnoreCase)
            && !title.StartsWith("OBS", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A window under 80 px in either direction is skipped unless minimised; exactly 80 by 80
        // qualifies.
        return iconic || (width >= 80 && height >= 80);
    }

    /// <summary>
    /// The once-only guard. Without it a reopened window is indistinguishable from a
    /// fresh one and gets re-dressed.
    ///
    /// Settled means tucked and the title is exactly the desired string; a prefix match
    /// does not count.
    /// </summary>
    public static bool AlreadySettled(string? currentTitle, string? desiredTitle, bool tucked)
    {
        if (!tucked)
        {
            return false;
        }
        // With no desired title, being tucked is enough.
        if (string.IsNullOrEmpty(desiredTitle))
        {
            return true;
        }
        // Case-sensitive: a title differing only in case is dressed again.
        return string.Equals(currentTitle, desiredTitle, StringComparison.Ordinal);
    }
}

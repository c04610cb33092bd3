/*
 * Parses a --preview-step option naming one of the fixed screens in Names, without touching OBS.
 */
namespace VelriFen.Setup.Core;

public static class PreviewSteps
{
    public static readonly string[] Names = { "welcome", "find-obs", "close-obs", "settings", "cadence", "done" };

    /// <summary>Reads --preview-step. It does not touch OBS.</summary>
    public static bool TryRead(string[] args, out string? step, out string? error)
    {
        step = null;
        error = null;
        // Scanning starts at index 1, so args[0] is skipped, and only the first --preview-step
        // counts.
        for (var i = 1; i < args.Length; i++)
        {
            if (!string.Equals(args[i], "--preview-step", StringComparison.OrdinalIgnoreCase))
                continue;

            // A missing value or one starting with '-' is an error; an absent option returns true
            // with a null step.
            if (i + 1 >= args.Length || args[i + 1].StartsWith('-'))
            {
                error = "Use --preview-step with one of: " + string.Join(", ", Names) + ".";
                return false;
            }

            // Matching is case-insensitive after trimming, so " Done" selects "done".
            var name = args[i + 1].Trim().ToLowerInvariant();
            if (Array.IndexOf(Names, name) < 0)
            {
                error = "Unknown preview step \"" + args[i + 1] + "\". Use " + string.Join(", ", Names) + ".";
                return false;
            }

            step = name;
            return true;
        }
        return true;
    }
}

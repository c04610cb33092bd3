/*
 * Sorts an OBS profile setting, given its section and key, into the StopStart or Restart effect
 * string, comparing names without regard to case.
 */
namespace VelriFen.Setup.Core;

public static class ProfileEffect
{
    public const string StopStart = "stop-start";
    public const string Restart = "restart";

    // Classifies a profile key by name; anything unrecognised gets a safe full Restart.
    public static string For(string section, string key)
    {
        if (section.Equals("Output", StringComparison.OrdinalIgnoreCase) && key.Equals("Mode", StringComparison.OrdinalIgnoreCase))
        {
            return Restart;
        }

        // RecEncoder and RecRB force Restart in any section, while Mode does so only under Output.
        if (key.Equals("RecEncoder", StringComparison.OrdinalIgnoreCase) || key.Equals("RecRB", StringComparison.OrdinalIgnoreCase))
        {
            return Restart;
        }

        // Only these six keys, in any section, get the lighter StopStart.
        if (key.Equals("RecRBTime", StringComparison.OrdinalIgnoreCase) || key.Equals("RecRBSize", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("RecFilePath", StringComparison.OrdinalIgnoreCase) || key.Equals("RecFormat2", StringComparison.OrdinalIgnoreCase) ||
            key.Equals("RecTracks", StringComparison.OrdinalIgnoreCase) || key.Equals("keyint_sec", StringComparison.OrdinalIgnoreCase))
        {
            return StopStart;
        }

        return Restart;
    }
}

namespace VelriFen.Setup.Core;

using System;
using System.Collections.Generic;

/// <summary>
/// ShadowPlay's own record of whether instant replay is enabled, read from its registry values.
/// </summary>
public static class ShadowPlayConfig
{
    public const string CapsKey = @"Software\NVIDIA Corporation\Global\ShadowPlay\NVSPCAPS";
    public static readonly string[] DwordNames = ["DVREnabled", "InstantReplayEnabled", "EnableInstantReplay"];

    /// <summary>
    /// True when a known DWORD is non-zero or any value looks enabled; false when a known
    /// DWORD was seen and nothing looked enabled; null when no known DWORD was seen.
    /// </summary>
    public static bool? Interpret(IEnumerable<(string Name, int? DWord, string? Text)> values)
    {
        bool knowsAboutBuffering = false;
        foreach (var (name, dword, text) in values)
        {
            // Only known names set knowsAboutBuffering; a non-zero DWORD under an unknown name
            // decides nothing here.
            if (dword is int d)
            {
                if (IsKnown(name))
                {
                    knowsAboutBuffering = true;
                    // A known DWORD of zero does not return false; the text check below still
                    // runs, and a later value can still make the answer true.
                    if (d != 0)
                    {
                        return true;
                    }
                }
            }

            if (!InstantReplaySignals.LooksEnabled(name + "\n" + text) && !InstantReplaySignals.LooksEnabled(text ?? ""))
            {
                continue;
            }

            return true;
        }

        // No values, or only unknown names with nothing matching, gives null rather than false.
        return knowsAboutBuffering ? false : null;
    }

    private static bool IsKnown(string name)
    {
        foreach (string k in DwordNames)
        {
            if (name.Equals(k, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}

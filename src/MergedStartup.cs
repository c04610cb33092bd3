/*
 * Names the startup values and builds the launch command, rejecting a null, empty or
 * whitespace-only program path.
 */
using System;

namespace VelriFen.Setup.Core
{
    /// <summary>
    /// Startup value names and the launch command.
    /// </summary>
    public static class MergedStartup
    {
        public const string ValueName = "TesticleBypass";
        public const string RetiredValueName = "VelriFenConfig";
        public const string Argument = "--startup";
        public const string TrayAlias = "--tray";

        public static string Command(string exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath))
            {
                throw new ArgumentException("The program path is required.", nameof(exePath));
            }

            // Quotes keep a path with spaces as one token: " C:\My App\x.exe " becomes "C:\My
            // App\x.exe" --startup.
            return "\"" + exePath.Trim() + "\" --startup";
        }
    }

}

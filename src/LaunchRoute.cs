namespace VelriFen.Setup.Core;

/// <summary>
/// Decides which window a launch opens. Pure, and shared with the winexe by
/// linked source, so the double-click route and the test seam cannot drift.
/// </summary>
public static class LaunchRoute
{
    public enum Kind
    {
        /// <summary>First-time setup (or repair after a reinstall).</summary>
        Wizard,
        /// <summary>Post-setup settings and status.</summary>
        Cadence,
        /// <summary>Already set up, but there is nothing to show.</summary>
        AlreadySetUp,
        /// <summary>Windows-startup launch: nothing to show or phone, just exit.</summary>
        QuietTray
    }

    public static Kind Choose(
        bool setupCompleted, bool cadenceOn, bool cadenceShortcut, bool windowsStartup = false,
        bool settings = false)
    {
        // Order matters: --settings wins over everything, then a Windows-startup launch after
        // setup, then the cadence shortcut. A startup launch before setup falls through: Cadence
        // with the shortcut, otherwise Wizard.
        if (settings) return Kind.Cadence;
        // Windows startup follows the doors already configured, not the old
        // shortcut switch: an installer that predates the quiet-start change
        // may have left the moved cadence shortcut pointing here with the
        // cadence off, and that shortcut also does launcher work.
        if (windowsStartup && setupCompleted) return cadenceOn ? Kind.Cadence : Kind.QuietTray;
        if (cadenceShortcut) return Kind.Cadence;
        if (!setupCompleted) return Kind.Wizard;
        return cadenceOn ? Kind.Cadence : Kind.AlreadySetUp;
    }

    /// <summary>Only a fresh wizard trial should ask for a key up front.</summary>
    public static bool ShowLicensePrompt(bool activated, Kind route) =>
        !activated && route == Kind.Wizard;
}

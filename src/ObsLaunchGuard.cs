namespace VelriFen.Setup.Core;

/// <summary>
/// The rule Restart obeys: never start a second copy.
/// </summary>
public static class ObsLaunchGuard
{
    /// <summary>
    /// Restart goes ahead only when no copy is running; nothing overrides this.
    /// </summary>
    public static bool MayStart(bool alreadyRunning) => !alreadyRunning;
}

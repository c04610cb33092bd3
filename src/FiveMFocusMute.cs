namespace VelriFen.Setup.Core;

// Recognises FiveM's processes by name.
public static class FiveMFocusMute
{
    // FiveM's executable carries the build in its name and the launcher varies
    // (FiveM.exe, FiveM_b2944_GTAProcess.exe, FiveM_GTAProcess.exe), so accept any.
    public static bool IsFiveMProcessName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        // Example: "FiveM_b2944_GTAProcess.exe" matches through the FiveM_ prefix, while "FiveMx"
        // is rejected.
        var stem = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? name[..^4] : name;
        return stem.Equals("FiveM", StringComparison.OrdinalIgnoreCase)
            || stem.StartsWith("FiveM_", StringComparison.OrdinalIgnoreCase);
    }
}

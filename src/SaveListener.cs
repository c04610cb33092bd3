namespace VelriFen.Setup.Core;

// Clears ReplayBuffer.Save under a running OBS and can put the previous value back.
public static class SaveListener
{
    public const string BackupFileName = "replay-save-backup.txt";

    public const string BlockedFileName = "save-listener-blocked.txt";

    public readonly record struct Plan(
        bool Clear,
        string? Previous,
        string? Cleared,
        string RequestJson);

    // What a change to the profile should make the running OBS do. The cleared
    // value comes out of ReplayHotkey.WithoutSave and keeps every OTHER hotkey in
    // that object.
    public static Plan Prepare(string? current)
    {
        // Null when there is no line, when it is unreadable, or when Save Replay is already unset.
        var cleared = ReplayHotkey.WithoutSave(current);
        if (string.IsNullOrEmpty(cleared))
        {
            // Clear false with an empty request: nothing is sent, and Previous still holds the
            // untouched line.
            return new Plan(false, current, null, "");
        }

        return new Plan(true, current, cleared, ReplayListen.SetProfileParameter(
            ReplayHotkey.Section, ReplayHotkey.Entry, cleared, "clear-save"));
    }

    /// <summary>
    /// Sends previous back exactly as captured, not re-serialized.
    /// </summary>
    public static string RestoreRequest(string previous) => ReplayListen.SetProfileParameter(
        ReplayHotkey.Section, ReplayHotkey.Entry, previous, "restore-save");

    // Hotkeys is a section of basic.ini.
    public static void WriteIni(string basicPath, string value)
    {
        var document = IniFiles.Load(basicPath);
        // Only the Hotkeys entry changes. Every other key in the document is loaded and saved back
        // with it.
        document.Set(ReplayHotkey.Section, ReplayHotkey.Entry, value);
        IniFiles.SaveAtomic(basicPath, document);
    }
}

public static class ObsWatch
{
    // Offer a restart only once OBS had been seen running, it is no longer
    // running, and the app itself is not exiting.
    public static bool ShouldOfferRestart(bool sawRunning, bool runningNow, bool appExiting) =>
        sawRunning && runningNow is false && appExiting is false;
}

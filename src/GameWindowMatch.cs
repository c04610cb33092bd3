namespace VelriFen.Setup.Core;

public static class GameWindowMatch
{
    /// <summary>Unknown means evidence was missing; telling anyone it matched would be invention.</summary>
    public static bool NeedsManual(RecordingKind kind) =>
        kind is RecordingKind.NotSetUp or RecordingKind.Unreadable;

    /// <summary>
    /// GameElsewhere counts as matched; Unknown neither matches nor needs manual.
    /// </summary>
    public static bool Matched(RecordingStatus status) =>
        status.Kind is RecordingKind.Matched or RecordingKind.GameElsewhere;
}

/*
 * Holds one scene step's outcome (change flag, note, optional warning and recording status), which
 * can be set only during initialization.
 */
namespace VelriFen.Setup.Core;

public sealed class GameSceneResult
{
    public bool Changed { get; init; }
    public string Note { get; init; } = "";
    public string? Warning { get; init; }
    public RecordingStatus Status { get; init; } = new();

    /// <summary>
    /// Leaves Changed false and Warning null.
    /// </summary>
    public static GameSceneResult Untouched(string note, RecordingStatus status)
        => new() { Note = note, Status = status };
}

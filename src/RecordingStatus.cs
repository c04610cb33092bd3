/*
 * Holds what the setup screen shows for recording. When nothing is set, it reports the not-set-up
 * state and offers to set up game capture.
 */
namespace VelriFen.Setup.Core;

// What the setup screen shows about recording.
public sealed class RecordingStatus
{
    public RecordingKind Kind { get; init; } = RecordingKind.NotSetUp;

    public string Headline { get; init; } = "Recording: Not set up";
    public string Action { get; init; } = "Set up game capture";
    public bool KeepAsIs { get; init; }
    public string? SceneName { get; init; }
    public string? OtherScene { get; init; }
}

/*
 * Data holders for the apply flow: ApplyPreview describes what an apply would do before anything
 * is written, ApplyResult reports what an apply did, and SyncResult reports a sync pass.
 * ApplyResult.Fail and SyncResult.Fail build a failed result with Ok false, a message and an
 * optional code, and leave every other member at its default.
 */
using VelriFen.AppCore;

namespace VelriFen.Setup.Core;

public sealed class ApplyPreview
{
    public bool CanAttempt { get; init; }
    public string? BlockingMessage { get; init; }
    public string ResolvedPath { get; init; } = "";
    public IReadOnlyList<string> Changes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Defaults to a new EncoderDecision, so a preview never starts with a null encoder choice; on
    /// that default Write is false and Note is empty.
    /// </summary>
    public EncoderDecision Encoder { get; init; } = new();

    public bool RequiresAcknowledgement { get; init; }
    public bool WasLink { get; init; }
    public string? Code { get; init; }
}

public sealed class ApplyResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public string? Code { get; init; }
    public string? BackupId { get; init; }
    public string? OutputPath { get; init; }
    public bool EncoderWritten { get; init; }
    public string? EncoderId { get; init; }
    public string? EncoderNote { get; init; }
    public bool EncoderFellBack { get; init; }
    public string? SaveReplayNote { get; init; }
    public string? MicNote { get; init; }
    public string? RadioNote { get; init; }
    public string? RecordingNote { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Changes { get; init; } = Array.Empty<string>();

    public bool NeedsGameMatch { get; init; }

    /// <summary>
    /// Starts as true, so any result that does not set it, including every one built by Fail,
    /// reports the hotkeys as untouched.
    /// </summary>
    public bool HotkeysUntouched { get; init; } = true;

    public static ApplyResult Fail(string message, string? code = null)
        => new() { Ok = false, Message = message, Code = code };
}

public sealed class SyncResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";

    public string? Code { get; init; }
    public bool PathsMatch { get; init; }
    public bool ReplayOn { get; init; }
    public bool FolderExists { get; init; }
    public string? OutputPath { get; init; }
    public string? BackupId { get; init; }
    /// <summary>
    /// Stays at the enum's zero value when a result comes from Fail, since Fail sets only Ok,
    /// Message and Code.
    /// </summary>
    public MatchLevel Level { get; init; }
    public bool AutoDetectWouldBeGreen { get; init; }
    public LicenseSnapshot? License { get; init; }

    public static SyncResult Fail(string message, string? code = null)
        => new() { Ok = false, Message = message, Code = code };
}

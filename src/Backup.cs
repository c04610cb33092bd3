/*
 * Result types for config backups: BackupSummary describes one kept folder, and RestoreResult
 * reports a restore, where Fail gives Ok false with a message and an optional code.
 */
namespace VelriFen.Setup.Core;

// One recorder config folder kept on the way through.
public sealed class BackupSummary
{
    public string Id { get; init; } = "";
    public string CreatedUtc { get; init; } = "";
    public string Reason { get; init; } = "";
    public int FileCount { get; init; }
    public bool HasWatchSnapshot { get; init; }
}

public sealed class RestoreResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = "";
    public string? Code { get; init; }

    public static RestoreResult Fail(string message, string? code = null)
        => new() { Ok = false, Message = message, Code = code };
}

/*
 * Holds one file's outcome: its status, paths, an optional error, and whether its source was
 * removed or retained.
 */
namespace PowerEncrypterPro.Core;

public enum OperationItemStatus
{
    Success,
    Failure,
    Cancelled
}

public sealed record OperationItemResult(
    string SourcePath,
    string DestinationPath,
    OperationItemStatus Status,
    string? ErrorMessage = null,
    bool SourceRemoved = false,
    string? RetentionMessage = null);

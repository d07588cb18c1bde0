using System.Diagnostics.CodeAnalysis;

namespace PowerEncrypterPro.Core;

public enum OperationItemStatus
{
    Success,
    Failure,
    Cancelled
}

public sealed record OperationItemResult
{
    public OperationItemResult(string SourcePath, string DestinationPath, OperationItemStatus Status, string? ErrorMessage = null, bool SourceRemoved = false, string? RetentionMessage = null)
    {
        this.SourcePath = SourcePath;
        this.DestinationPath = DestinationPath;
        this.Status = Status;
        this.ErrorMessage = ErrorMessage;
        this.SourceRemoved = SourceRemoved;
        this.RetentionMessage = RetentionMessage;
    }

    [field: MaybeNull]
    public string SourcePath { get; init; }

    [field: MaybeNull]
    public string DestinationPath { get; init; }

    public OperationItemStatus Status { get; init; }

    public string? ErrorMessage { get; init; }

    public bool SourceRemoved { get; init; }

    public string? RetentionMessage { get; init; }
}

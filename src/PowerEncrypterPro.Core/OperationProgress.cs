using System;
using System.Diagnostics.CodeAnalysis;

namespace PowerEncrypterPro.Core;

public sealed record OperationProgress
{
    public OperationProgress(
        string CurrentFile,
        long CurrentFileBytes,
        long CurrentFileLength,
        long OverallBytesProcessed,
        long OverallBytes,
        int CompletedFiles,
        int TotalFiles,
        TimeSpan Elapsed = default,
        TimeSpan? EstimatedRemaining = null)
    {
        this.CurrentFile = CurrentFile;
        this.CurrentFileBytes = CurrentFileBytes;
        this.CurrentFileLength = CurrentFileLength;
        this.OverallBytesProcessed = OverallBytesProcessed;
        this.OverallBytes = OverallBytes;
        this.CompletedFiles = CompletedFiles;
        this.TotalFiles = TotalFiles;
        this.Elapsed = Elapsed;
        this.EstimatedRemaining = EstimatedRemaining;
    }

    [field: MaybeNull]
    public string CurrentFile { get; init; }

    public long CurrentFileBytes { get; init; }

    public long CurrentFileLength { get; init; }

    public long OverallBytesProcessed { get; init; }

    public long OverallBytes { get; init; }

    public int CompletedFiles { get; init; }

    public int TotalFiles { get; init; }

    public TimeSpan Elapsed { get; init; }

    public TimeSpan? EstimatedRemaining { get; init; }
}

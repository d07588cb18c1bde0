/*
 * Reports progress as byte counts for the current file and overall, file counts, and optional
 * timing.
 */
using System;

namespace PowerEncrypterPro.Core;

public sealed record OperationProgress(
    string CurrentFile,
    long CurrentFileBytes,
    long CurrentFileLength,
    long OverallBytesProcessed,
    long OverallBytes,
    int CompletedFiles,
    int TotalFiles,
    TimeSpan Elapsed = default,
    TimeSpan? EstimatedRemaining = null);

/*
 * Records describe an encrypt or decrypt job: a request names inputs and output rules, and a plan
 * lists files with byte sizes, skips, blocking issues and warnings, and derives whether work can
 * start.
 */
namespace PowerEncrypterPro.Core;

public sealed record OperationRequest(
    OperationMode Mode,
    IReadOnlyCollection<InputSelection> Selections,
    string OutputDirectory,
    bool IncludeSubfolders,
    bool InPlace = false,
    SourceRetention Retention = SourceRetention.KeepOriginals,
    ResourceWarningThresholds? WarningThresholds = null);

public sealed record PlannedFile(
    string SourcePath,
    string DestinationPath,
    long SourceBytes,
    long OutputBytes);

public sealed record OperationSkip(
    string Path,
    string Reason,
    OperationSkipKind Kind = OperationSkipKind.Other);

public sealed record OperationPlan(
    OperationMode Mode,
    IReadOnlyList<PlannedFile> Files,
    IReadOnlyList<OperationSkip> Skips,
    IReadOnlyList<string> BlockingIssues,
    long TotalSourceBytes,
    long EstimatedOutputBytes,
    SourceRetention Retention = SourceRetention.KeepOriginals,
    long LargestSourceBytes = 0,
    long? MinimumAvailableDestinationBytes = null,
    IReadOnlyList<OperationWarning>? ResourceWarnings = null)
{
    /// <summary>
    /// Needs at least one planned file and zero blocking issues; skips and warnings do not affect
    /// it.
    /// </summary>
    public bool CanStart => Files.Count > 0 && BlockingIssues.Count == 0;

    public int ExistingDestinationCount => Skips.Count(s => s.Kind == OperationSkipKind.ExistingDestination);

    /// <summary>
    /// Counts every skip not marked ExistingDestination, so 5 skips with 2 existing destinations
    /// gives 3.
    /// </summary>
    public int OtherSkipCount => Skips.Count - ExistingDestinationCount;

    /// <summary>
    /// A null ResourceWarnings yields an empty list, so callers never null-check.
    /// </summary>
    public IReadOnlyList<OperationWarning> Warnings => ResourceWarnings ?? [];
}

public enum OperationMode
{
    Encrypt,
    Decrypt
}

public enum SourceRetention
{
    KeepOriginals,
    ReplaceOriginals
}

public enum OperationSkipKind
{
    Other,
    ExistingDestination
}

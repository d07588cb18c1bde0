namespace PowerEncrypterPro.Core;

/// <summary>Overridable physical and aggregate resource boundaries.</summary>
public sealed record ResourceWarningThresholds(
    int FileCount = 1000,
    long LargestFileBytes = 10L * 1024 * 1024 * 1024,
    long TotalInputBytes = 50L * 1024 * 1024 * 1024)
{
    /// <summary>
    /// Defaults are 1000 files, a 10 GiB largest file and 50 GiB of total input.
    /// </summary>
    public static ResourceWarningThresholds Default { get; } = new();

    /// <summary>Refuses values that make advisory resource warnings meaningless.</summary>
    public void Validate()
    {
        // The upper bound of 100000 is the same as the folder walk's candidate limit.
        if (FileCount is < 1 or > 100000) throw new ArgumentOutOfRangeException(nameof(FileCount));
        // A single file is capped at 16 TiB; TotalInputBytes has only a lower bound.
        if (LargestFileBytes < 1 || LargestFileBytes > 16L * 1024 * 1024 * 1024 * 1024) throw new ArgumentOutOfRangeException(nameof(LargestFileBytes));
        if (TotalInputBytes < 1) throw new ArgumentOutOfRangeException(nameof(TotalInputBytes));
    }
}

/// <summary>Advisory resource warning.</summary>
public sealed record OperationWarning(ResourceWarningKind Kind, string Message);

/// <summary>One selected file or directory and its explicitly requested enumeration mode.</summary>
public sealed record InputSelection(string Path, SelectionKind Kind);

/// <summary>Whether a selection names one file or a folder to enumerate.</summary>
public enum SelectionKind
{
    File,
    Folder
}

/// <summary>The resource boundary that an advisory warning concerns.</summary>
public enum ResourceWarningKind
{
    FileCount,
    LargestFile,
    TotalInputSize,
    ExpensiveKdf
}

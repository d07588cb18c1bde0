using System.Runtime.CompilerServices;

namespace PowerEncrypterPro.Core;

/// <summary>Deterministic recursion boundary for directory jobs.</summary>
public sealed class FolderEncryptionService(IFileEncryptionService files, IStorageSpaceProvider? storage = null) : IFolderEncryptionService
{
    private const int MaximumCandidateFiles = 100000;

    private readonly IFileEncryptionService _files = files;
    private readonly IStorageSpaceProvider _storage = storage ?? new DriveStorageSpaceProvider();

    public async Task<FolderOperationResult> EncryptFolderAsync(string sourceDirectory, string destinationDirectory, ReadOnlyMemory<char> password, IProgress<EncryptionProgress>? progress = null, CancellationToken cancellationToken = default)
        => await ProcessAsync(sourceDirectory, destinationDirectory, password, encrypt: true, progress, cancellationToken);

    public async Task<FolderOperationResult> DecryptFolderAsync(string sourceDirectory, string destinationDirectory, ReadOnlyMemory<char> password, IProgress<EncryptionProgress>? progress = null, CancellationToken cancellationToken = default)
        => await ProcessAsync(sourceDirectory, destinationDirectory, password, encrypt: false, progress, cancellationToken);

    /// <summary>
    /// Every file is planned before any is written, so duplicate targets, existing outputs and
    /// space shortfalls fail the whole job up front rather than partway through.
    /// </summary>
    private async Task<FolderOperationResult> ProcessAsync(string sourceDirectory, string destinationDirectory, ReadOnlyMemory<char> password, bool encrypt, IProgress<EncryptionProgress>? progress, CancellationToken cancellationToken)
    {
        // Deliberately no symlink/reparse following: a symlink into an unrelated directory must not steer plans.
        var source = NormalizeDirectory(sourceDirectory);
        var destination = NormalizeDirectory(destinationDirectory);
        if (!Directory.Exists(source)) throw new DirectoryNotFoundException(source);
        // Overlap is rejected before the walk, so no output can land inside the tree being
        // enumerated.
        RejectOverlap(source, destination);
        var plans = new List<(string Input, string Output, long OutputBytes)>();
        var excluded = 0;
        var examined = 0;
        foreach (var input in EnumerateSafeFiles(source))
        {
            // Candidate walk is bounded so an enormous or hostile tree cannot pin the worker.
            if (++examined > MaximumCandidateFiles) throw new IOException($"The folder exceeds the safety limit of {MaximumCandidateFiles:N0} candidate files.");
            // The limit above counts every file found, including those excluded below, so it
            // bounds the walk itself.
            var encrypted = input.EndsWith(PencConstants.EncryptedExtension, StringComparison.OrdinalIgnoreCase);
            // A file already in the target form is counted as excluded, not treated as an error.
            if (encrypt == encrypted) { excluded++; continue; }
            var relative = Path.GetRelativePath(source, input);
            // Decryption drops the encrypted extension by its length, which the EndsWith test
            // above has just confirmed is present.
            var name = encrypt ? relative + PencConstants.EncryptedExtension : relative[..^PencConstants.EncryptedExtension.Length];
            var output = Path.Combine(destination, name);
            // Decryption reads each candidate's header during planning to learn the original
            // length it will restore.
            var estimated = encrypt ? PencSizeEstimator.EstimateEncryptedLength(new FileInfo(input).Length, 1048576) : (await PencFileInspector.InspectAsync(input, cancellationToken)).OriginalLength;
            plans.Add((input, output, estimated));
        }
        // Targets are compared ignoring case, so "A.txt" and "a.txt" count as the same output.
        var duplicate = plans.GroupBy(x => x.Output, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null) throw new IOException($"Multiple source files map to {duplicate.Key}.");
        // An existing file or directory at any target aborts the job before anything is written;
        // nothing is overwritten.
        var collision = plans.FirstOrDefault(x => File.Exists(x.Output) || Directory.Exists(x.Output));
        if (collision != default) throw new IOException($"The destination already exists: {collision.Output}");
        // Required bytes are summed per path root, and the free space of that volume is read
        // through the group's first output.
        foreach (var requirement in plans.GroupBy(plan => Path.GetPathRoot(plan.Output), StringComparer.OrdinalIgnoreCase))
        {
            var required = SumBounded(requirement.Select(plan => plan.OutputBytes));
            var available = _storage.GetAvailableBytes(requirement.First().Output);
            if (available < required) throw new IOException($"Insufficient disk space. Approximately {required:N0} bytes are required; {available:N0} are available.");
        }
        var completed = 0;
        foreach (var plan in plans)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checked again for each file, because earlier outputs and other programs use up space
            // after planning.
            if (_storage.GetAvailableBytes(plan.Output) < plan.OutputBytes) throw new IOException($"Insufficient disk space before processing {plan.Input}.");
            // The wrapper captures `completed` itself, so each inner report carries the count of
            // files finished so far.
            IProgress<EncryptionProgress>? inner = progress is null ? null : new InlineProgress<EncryptionProgress>(p => progress.Report(p with { FilesCompleted = completed, TotalFiles = plans.Count }));
            if (encrypt) await _files.EncryptFileAsync(plan.Input, plan.Output, password, inner, cancellationToken);
            else await _files.DecryptFileAsync(plan.Input, plan.Output, password, inner, cancellationToken);
            completed++;
            // One closing report per file, sent after `completed` has been incremented.
            progress?.Report(new EncryptionProgress(plan.Input, new FileInfo(plan.Input).Length, new FileInfo(plan.Input).Length, completed, plans.Count));
        }
        return new FolderOperationResult(completed, excluded);
    }

    private static IEnumerable<string> EnumerateSafeFiles(string root)
    {
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(root));
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            foreach (var item in current.EnumerateFileSystemInfos())
            {
                // Reparse points are skipped whether they are files or directories, so the walk
                // stays inside the physical tree and cannot loop.
                if ((item.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                // The stack makes the walk depth-first, and plan order follows it.
                if (item is DirectoryInfo d) pending.Push(d);
                else if (item is FileInfo f) yield return f.FullName;
            }
        }
    }

    private static string NormalizeDirectory(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Trimming the trailing separator makes "C:\a\" and "C:\a" compare equal in RejectOverlap.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        PathSafety.RejectReparsePointsInExistingPath(full);
        return full;
    }
    private static void RejectOverlap(string source, string destination)
    {
        // Both prefixes end in a separator, so "C:\data" is not taken as overlapping "C:\data2".
        var sourcePrefix = Path.EndsInDirectorySeparator(source) ? source : source + Path.DirectorySeparatorChar;
        var destinationPrefix = Path.EndsInDirectorySeparator(destination) ? destination : destination + Path.DirectorySeparatorChar;
        var comparison = StringComparison.OrdinalIgnoreCase;
        if (string.Equals(source, destination, comparison) || destinationPrefix.StartsWith(sourcePrefix, comparison) || sourcePrefix.StartsWith(destinationPrefix, comparison)) throw new IOException("Source and destination directories must not overlap.");
    }

    /// <summary>Saturates the sum instead of wrapping arithmetic on untrusted metadata.</summary>
    private static long SumBounded(IEnumerable<long> values)
    {
        var total = 0L;
        // The test comes before the addition: long.MaxValue - 5 plus 10 gives long.MaxValue rather
        // than a negative total.
        foreach (var value in values) total = total > long.MaxValue - value ? long.MaxValue : total + value;
        return total;
    }

    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}

/// <summary>The number of files processed, and of files left out because they were already in the target form.</summary>
public sealed record FolderOperationResult(int Completed, int Excluded);

/// <summary>Encrypts or decrypts a whole folder tree into another folder.</summary>
public interface IFolderEncryptionService
{
    Task<FolderOperationResult> EncryptFolderAsync(string sourceDirectory, string destinationDirectory, ReadOnlyMemory<char> password, IProgress<EncryptionProgress>? progress = null, CancellationToken cancellationToken = default);

    Task<FolderOperationResult> DecryptFolderAsync(string sourceDirectory, string destinationDirectory, ReadOnlyMemory<char> password, IProgress<EncryptionProgress>? progress = null, CancellationToken cancellationToken = default);
}

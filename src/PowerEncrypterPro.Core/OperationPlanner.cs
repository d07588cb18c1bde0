/*
 * Turns an operation request into a plan of source and destination pairs without writing anything.
 * Selections are resolved to full paths and de-duplicated, folders are walked for files, and each
 * candidate is filtered by mode, mapped to a destination and sized. The plan collects blocking
 * issues, non-blocking skips, byte totals, resource warnings and per-volume free-space checks.
 * Expected failures are recorded as issues rather than thrown, so the caller gets one plan that
 * lists all of them. The helper methods fill the same issue and skip lists as the main routine.
 */
using System.IO;

namespace PowerEncrypterPro.Core;

/// <summary>Builds an operation without modifying source or destination files.</summary>
public sealed class OperationPlanner
{
    /// <summary>Maximum number of selections and candidate files accepted in one plan.</summary>
    public const int MaximumPlannedCandidates = 100_000;
    /// <summary>
    /// Queried during planning for free space, once per destination volume.
    /// </summary>
    private readonly IStorageSpaceProvider _storage;

    /// <summary>Creates the planner with optional storage provider injection for tests.</summary>
    public OperationPlanner(IStorageSpaceProvider? storage = null)
    {
        _storage = storage ?? new DriveStorageSpaceProvider();
    }

    /// <summary>Asynchronously plans the operation on a worker thread.</summary>
    public Task<OperationPlan> BuildAsync(
        OperationRequest request,
        CancellationToken cancellationToken = default)
    {
        // Planning touches the file system and inspects encrypted files, so it runs on a pool
        // thread. The token cancels both a task that has not started and the loops inside
        // BuildCore.
        return Task.Run(() => BuildCore(request, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Runs the planning pass in order. First come the early rejections, each returning a one-issue
    /// plan. Then selections are normalised, candidates are collected up to the safety limit, and
    /// each candidate is mapped and sized. Collision and resource checks follow, and the disk-space
    /// check runs last, only when nothing else was blocking.
    /// </summary>
    private OperationPlan BuildCore(OperationRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A request without thresholds uses the defaults. An invalid threshold yields an empty
        // plan naming the offending parameter instead of an exception.
        var thresholds = request.WarningThresholds ?? ResourceWarningThresholds.Default;
        try { thresholds.Validate(); }
        catch (ArgumentOutOfRangeException exception) { return Empty(request.Mode, request.Retention, "A resource warning threshold is invalid: " + exception.ParamName); }
        if (request.Selections.Count == 0) return Empty(request.Mode, request.Retention, "Select at least one file or folder.");
        // The selection count is capped before any file-system work, using the same limit as
        // candidate files, so an oversized selection list is refused up front.
        if (request.Selections.Count > MaximumPlannedCandidates)
            return Empty(request.Mode, request.Retention, $"The selection exceeds the safety limit of {MaximumPlannedCandidates:N0} entries.");
        // Only copy mode needs an output folder; in-place mode writes beside each source.
        if (!request.InPlace && string.IsNullOrWhiteSpace(request.OutputDirectory))
            return Empty(request.Mode, request.Retention, "Select an output folder.");

        // The output folder becomes a full path without a trailing separator, so the prefix tests
        // in IsWithin and DirectoriesOverlap compare like with like. In-place mode leaves it empty
        // and skips every check that uses it.
        var output = request.InPlace ? string.Empty : Path.TrimEndingDirectorySeparator(Path.GetFullPath(request.OutputDirectory!));
        var issues = new List<string>();
        var skips = new List<OperationSkip>();
        // Each candidate pairs the full source path with its output path relative to the output
        // folder. For a file selection that is just the file name. For a file found in a folder
        // walk it is the selected folder's name plus the path beneath it.
        var candidates = new List<(string Source, string RelativeOutput)>();
        // Set when the limit is hit inside a folder walk, so the outer loop also stops instead of
        // starting the next selection.
        var truncated = false;

        var selections = NormalizeSelections(request.Selections, request.Mode, request.IncludeSubfolders, skips, issues);
        if (!request.InPlace)
        {
            // Existing parts of the output path must not be reparse points. A failure here becomes
            // an issue, which also suppresses the disk-space check further down.
            try { PathSafety.RejectReparsePointsInExistingPath(output); }
            catch (IOException exception) { issues.Add(exception.Message); }
        }

        foreach (var selection in selections)
        {
            if (truncated) break;
            cancellationToken.ThrowIfCancellationRequested();
            if (selection.Kind == SelectionKind.File)
            {
                // A file selection is added directly; reaching the limit here ends the outer loop
                // at once.
                if (candidates.Count >= MaximumPlannedCandidates)
                {
                    issues.Add($"The operation exceeds the safety limit of {MaximumPlannedCandidates:N0} candidate files.");
                    break;
                }
                candidates.Add((selection.Path, Path.GetFileName(selection.Path)));
                continue;
            }

            // A folder that contains the output folder, or sits inside it, could put outputs among
            // the inputs being walked. Such a folder is refused, and the remaining selections are
            // still planned.
            if (!request.InPlace && DirectoriesOverlap(selection.Path, output))
            {
                issues.Add("Output folder overlaps selected folder: " + selection.Path);
                continue;
            }

            // Decryption always walks subfolders; encryption does so only when asked.
            var recursive = request.Mode == OperationMode.Decrypt || request.IncludeSubfolders;
            var rootName = new DirectoryInfo(selection.Path).Name;
            try
            {
                // Enumeration is lazy, so reaching the limit stops the walk without listing the
                // rest. Errors raised while walking surface here and end only this selection.
                foreach (var file in EnumerateSafeFiles(selection.Path, recursive, skips, cancellationToken))
                {
                    if (candidates.Count >= MaximumPlannedCandidates)
                    {
                        issues.Add($"The operation exceeds the safety limit of {MaximumPlannedCandidates:N0} candidate files.");
                        truncated = true;
                        break;
                    }
                    // Example: selection C:\docs with file C:\docs\sub\a.txt gives the relative
                    // output docs\sub\a.txt.
                    candidates.Add((file, Path.Combine(rootName, Path.GetRelativePath(selection.Path, file))));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                issues.Add($"Cannot enumerate {selection.Path}: {exception.Message}");
            }
        }

        // A source that is also a selected destination is rejected as an
        // output collision below.
        var sourceSet = candidates.Select(static candidate => candidate.Source)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Destinations that collided with a selected input. Their skip entries are dropped after
        // the loop, so the collision issue is the only record for that path.
        var blockingSelectedInputs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var files = new List<PlannedFile>();
        var resourceApprovalCount = 0;
        // A source reached twice is planned once, and the first entry wins; for example, a file
        // selected directly and also reached by a non-recursive folder walk. Folder-walk entries
        // come first because NormalizeSelections orders folders ahead of files.
        foreach (var candidate in candidates.DistinctBy(static candidate => candidate.Source, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Encryption skips files that already carry the encrypted extension, and decryption
            // skips files that lack it. This lets later code strip the extension without checking
            // the length.
            if (request.Mode == OperationMode.Encrypt && candidate.Source.EndsWith(PencConstants.EncryptedExtension, StringComparison.OrdinalIgnoreCase))
            {
                skips.Add(new OperationSkip(candidate.Source, "Already ends in .penc."));
                continue;
            }

            if (request.Mode == OperationMode.Decrypt && !candidate.Source.EndsWith(PencConstants.EncryptedExtension, StringComparison.OrdinalIgnoreCase))
            {
                skips.Add(new OperationSkip(candidate.Source, "Not a .penc file."));
                continue;
            }

            string destination;
            if (request.InPlace)
            {
                destination = TransformInPlace(candidate.Source, request.Mode);
            }
            else
            {
                // Decryption strips the extension from the relative path and encryption appends
                // it. For example, when encrypting, docs\a.txt becomes docs\a.txt.penc under the
                // output folder.
                var relative = request.Mode == OperationMode.Decrypt
                    ? candidate.RelativeOutput[..^PencConstants.EncryptedExtension.Length]
                    : candidate.RelativeOutput + PencConstants.EncryptedExtension;
                destination = Path.GetFullPath(Path.Combine(output, relative));
            }

            // The combined path is resolved again and must stay under the output folder, so a
            // destination that resolves outside it is never planned.
            if (!request.InPlace && !IsWithin(output, destination))
            {
                issues.Add("Unsafe output path generated for " + candidate.Source + ".");
                continue;
            }

            // Example: encrypting C:\o\a.txt into C:\o while C:\o\a.txt.penc is also selected
            // would target an input, so the pair is refused and its path remembered.
            if (!request.InPlace && sourceSet.Contains(destination))
            {
                issues.Add("Output collides with a selected input: " + destination);
                blockingSelectedInputs.Add(destination);
                continue;
            }

            // An existing file at the destination is a skip, not an issue, so nothing is
            // overwritten and the rest of the plan can still run. A directory in that place is
            // recorded as an issue instead.
            if (File.Exists(destination))
            {
                skips.Add(new OperationSkip(
                    candidate.Source,
                    "Destination already exists and will not be overwritten: " + destination,
                    OperationSkipKind.ExistingDestination));
                continue;
            }
            if (Directory.Exists(destination))
            {
                issues.Add("A directory occupies the required output path: " + destination);
                continue;
            }

            try
            {
                // Encryption estimates the output size from the source length. Decryption reads
                // the encrypted file's metadata for the original length and counts the files whose
                // recorded work needs explicit approval.
                var sourceLength = new FileInfo(candidate.Source).Length;
                long outputLength;
                if (request.Mode == OperationMode.Encrypt)
                {
                    outputLength = PencSizeEstimator.EstimateEncryptedLength(sourceLength, 1_048_576);
                }
                else
                {
                    // The inspection is awaited synchronously, which blocks only the pool thread
                    // BuildCore runs on.
                    var metadata = PencFileInspector.InspectAsync(candidate.Source, cancellationToken).GetAwaiter().GetResult();
                    outputLength = metadata.OriginalLength;
                    if (metadata.RequiresResourceApproval)
                        resourceApprovalCount++;
                }
                files.Add(new PlannedFile(candidate.Source, destination, sourceLength, outputLength));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or PencFormatException)
            {
                issues.Add("Cannot inspect " + candidate.Source + ": " + exception.Message);
            }
        }

        // Skips for paths that were found to be colliding destinations are removed, leaving the
        // collision issue as the single entry for them.
        skips.RemoveAll(skip => blockingSelectedInputs.Contains(skip.Path));

        // Only the first destination shared by several planned files is named in the issue.
        var outputCollisions = files.GroupBy(static file => file.DestinationPath, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(static group => group.Count() > 1);
        if (outputCollisions is not null)
            issues.Add("Multiple inputs map to the same output: " + outputCollisions.Key);

        // Totals saturate at long.MaxValue rather than wrapping.
        var totalInput = SumBounded(files.Select(static file => file.SourceBytes));
        var totalOutput = SumBounded(files.Select(static file => file.OutputBytes));
        var largestInput = files.Count == 0 ? 0L : files.Max(static file => file.SourceBytes);
        var resourceWarnings = new List<OperationWarning>();
        // Warnings are collected apart from issues and do not feed the disk-space gate below. Each
        // threshold uses a strict greater-than, so a value equal to the threshold raises no
        // warning.
        if (files.Count > thresholds.FileCount)
            resourceWarnings.Add(new OperationWarning(
                ResourceWarningKind.FileCount,
                $"This operation contains {files.Count:N0} files, above the warning threshold of {thresholds.FileCount:N0}."));
        if (largestInput > thresholds.LargestFileBytes)
            resourceWarnings.Add(new OperationWarning(
                ResourceWarningKind.LargestFile,
                $"The largest file is {largestInput:N0} bytes, above the configured warning threshold."));
        if (totalInput > thresholds.TotalInputBytes)
            resourceWarnings.Add(new OperationWarning(
                ResourceWarningKind.TotalInputSize,
                $"The total input is {totalInput:N0} bytes, above the configured warning threshold."));
        if (resourceApprovalCount > 0)
            resourceWarnings.Add(new OperationWarning(
                ResourceWarningKind.ExpensiveKdf,
                $"{resourceApprovalCount:N0} encrypted file(s) request Argon2 work above the normal approval threshold " +
                "(256 MiB memory, 6 iterations, or 8 lanes). " +
                "Review and explicitly confirm this workload before decryption."));

        // Estimate only the target volume so an internal drive does not hide a
        // full removable or network destination. A fully qualified existing
        // destination must never be compensated with an unrelated drive's
        // space; the runner repeats this check immediately before each file.
        long? estimatedAvailable = null;
        // Free space is estimated only when the plan has no issues. Files are grouped by
        // destination root, and each group's total is compared with that volume's free space.
        // estimatedAvailable keeps the smallest figure seen. Example: C:\ with 50 GB free and E:\
        // with 2 GB report 2 GB, and an E:\ group needing 3 GB adds an issue.
        if (files.Count > 0 && issues.Count == 0)
        {
            foreach (var group in files.GroupBy(static file => Path.GetPathRoot(file.DestinationPath), StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var groupOutputBytes = SumBounded(group.Select(static file => file.OutputBytes));
                    // Any destination in the group stands for its volume; the provider resolves
                    // the root itself.
                    var representative = group.First().DestinationPath;
                    var availableForGroup = _storage.GetAvailableBytes(representative);
                    estimatedAvailable = estimatedAvailable is { } currentAvailable ? Math.Min(currentAvailable, availableForGroup) : availableForGroup;
                    if (availableForGroup < groupOutputBytes)
                        issues.Add($"Insufficient disk space on {group.Key}. " +
                            $"Approximately {groupOutputBytes:N0} bytes are required; {availableForGroup:N0} bytes are available.");
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    issues.Add("Available disk space could not be determined: " + exception.Message);
                }
            }
        }

        // Issues are de-duplicated ignoring case, so a message added for several selections
        // appears once.
        return new OperationPlan(
            request.Mode,
            files,
            skips,
            issues.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            totalInput,
            totalOutput,
            request.Retention,
            largestInput,
            estimatedAvailable,
            resourceWarnings);
    }

    /// <summary>
    /// Resolves each selection to a trimmed full path. A selection is kept only if it still exists,
    /// passes the reparse-point check, is not a repeat, and is not inside an already kept folder
    /// that will be walked recursively. Folders come first and shorter paths before longer ones, so
    /// a parent folder is kept before anything under it. Example: with C:\a and C:\a\b both
    /// selected for decryption, C:\a\b is skipped as covered.
    /// </summary>
    private static List<InputSelection> NormalizeSelections(
        IReadOnlyCollection<InputSelection> selections,
        OperationMode mode,
        bool includeSubfolders,
        List<OperationSkip> skips,
        List<string> issues)
    {
        var normalized = new List<InputSelection>();
        foreach (var selection in selections.OrderBy(static item => item.Kind == SelectionKind.Folder ? 0 : 1).ThenBy(static item => item.Path?.Length ?? 0))
        {
            try
            {
                var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(selection.Path));
                if ((selection.Kind == SelectionKind.File && !File.Exists(fullPath))
                    || (selection.Kind == SelectionKind.Folder && !Directory.Exists(fullPath)))
                {
                    issues.Add("Selected path no longer exists: " + fullPath);
                    continue;
                }
                // Throws for a reparse point anywhere along the existing path; the catch below
                // turns that into an issue.
                PathSafety.RejectReparsePointsInExistingPath(fullPath);
                if (normalized.Any(x => string.Equals(x.Path, fullPath, StringComparison.OrdinalIgnoreCase)))
                {
                    skips.Add(new OperationSkip(fullPath, "Duplicate selection."));
                    continue;
                }
                // Containment counts only when the kept folder will be walked recursively, because
                // a shallow encryption walk does not reach files in subfolders.
                if (normalized.Any(existing => existing.Kind == SelectionKind.Folder
                    && (mode == OperationMode.Decrypt || includeSubfolders)
                    && IsWithin(existing.Path, fullPath)))
                {
                    skips.Add(new OperationSkip(fullPath, "Already covered by another selected folder."));
                    continue;
                }
                normalized.Add(new InputSelection(fullPath, selection.Kind));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                issues.Add("Unsafe selection " + selection.Path + ": " + exception.Message);
            }
        }
        return normalized;
    }

    /// <summary>
    /// Walks a folder depth-first with an explicit stack and yields files lazily. Any entry marked
    /// as a reparse point, file or folder, is recorded as a skip and never followed, so links
    /// cannot lead the walk out of the selected tree. Without recursion, only the root's direct
    /// files are yielded.
    /// </summary>
    private static IEnumerable<string> EnumerateSafeFiles(
        string root,
        bool recursive,
        List<OperationSkip> skips,
        CancellationToken cancellationToken)
    {
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(root));
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = pending.Pop();

            // Enumeration errors are not caught here; they reach the caller's foreach in
            // BuildCore.
            foreach (var entry in directory.EnumerateFileSystemInfos())
            {
                cancellationToken.ThrowIfCancellationRequested();
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    skips.Add(new OperationSkip(entry.FullName, "Skipped unsafe reparse point.", OperationSkipKind.Other));
                    continue;
                }
                if (entry is FileInfo file)
                {
                    yield return file.FullName;
                }
                else if (recursive && entry is DirectoryInfo child)
                {
                    pending.Push(child);
                }
            }
        }
    }

    /// <summary>
    /// The decryption branch assumes the source ends with the extension, which BuildCore checked
    /// before calling.
    /// </summary>
    private static string TransformInPlace(string source, OperationMode mode)
    {
        if (mode == OperationMode.Encrypt)
            return source + PencConstants.EncryptedExtension;

        return source[..^PencConstants.EncryptedExtension.Length];
    }

    /// <summary>
    /// Adds the values but pins the total at long.MaxValue instead of overflowing. For example, a
    /// running total of long.MaxValue - 5 plus 10 yields long.MaxValue.
    /// </summary>
    private static long SumBounded(IEnumerable<long> values)
    {
        long total = 0;
        foreach (var value in values)
            total = total > long.MaxValue - value ? long.MaxValue : total + value;
        return total;
    }

    private static bool DirectoriesOverlap(string first, string second)
    {
        return IsWithin(first, second) || IsWithin(second, first);
    }

    /// <summary>
    /// True when candidate equals root, or starts with root plus a separator, ignoring case. The
    /// separator stops C:\data from counting as containing C:\database.
    /// </summary>
    private static bool IsWithin(string root, string candidate)
    {
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        return string.Equals(root, candidate, StringComparison.OrdinalIgnoreCase)
            || candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A plan with no files, no skips, zero totals and the single given issue, used by the early
    /// rejections.
    /// </summary>
    private static OperationPlan Empty(OperationMode mode, SourceRetention retention, string issue) =>
        new(mode, Array.Empty<PlannedFile>(), Array.Empty<OperationSkip>(), [issue], 0, 0, retention);
}

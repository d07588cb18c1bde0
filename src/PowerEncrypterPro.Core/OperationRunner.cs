/*
 * Executes a prepared plan one file at a time. Each file may be held open by a replacement guard,
 * is checked again for free space, is encrypted or decrypted, and is verified; only then is its
 * original removed, when the plan asks for replacement. A semaphore admits one run per runner, and
 * progress is forwarded through a time throttle. Listed failure types are recorded per file before
 * moving on, while cancellation or memory exhaustion marks every remaining file as not started.
 * Before any deletion, the guard checks that the file's identity has not changed.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Runtime.Versioning;

namespace PowerEncrypterPro.Core;

/// <summary>Default storage adapter based on the immediate file system drive.</summary>
public sealed class DriveStorageSpaceProvider : IStorageSpaceProvider
{
    /// <inheritdoc />
    public long GetAvailableBytes(string path)
    {
        // Works from the root of the resolved path; drive-letter roots go through DriveInfo.
        var fullPath = Path.GetFullPath(path);
        var root = Path.GetPathRoot(fullPath) ?? throw new IOException("Output path has no drive root.");
        // DriveInfo takes drive letters only; a network share (\\server\share\) is asked directly.
        if (root.StartsWith(@"\\", StringComparison.Ordinal))
        {
            if (!GetDiskFreeSpaceEx(root, out var available, out _, out _))
                throw new IOException("Available space could not be read for " + root + ": " + Marshal.GetLastPInvokeErrorMessage());
            // GetDiskFreeSpaceEx reports the bytes free to the calling user, which can be lower
            // than the volume's free total when quotas apply.
            return (long)available;
        }
        return new DriveInfo(root).AvailableFreeSpace;
    }

    /// <summary>
    /// Win32 call used only for network-share roots; SetLastError lets the failure text be read
    /// through Marshal.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetDiskFreeSpaceEx(string directoryName, out ulong freeBytesAvailable, out ulong totalNumberOfBytes, out ulong totalNumberOfFreeBytes);
}

/// <summary>Reports the free space available for new files at a path.</summary>
public interface IStorageSpaceProvider
{
    /// <summary>Bytes available to the current user on the volume that holds the path.</summary>
    long GetAvailableBytes(string path);
}

/// <summary>Holds originals that are to be replaced by their verified output.</summary>
public interface ISourceReplacementService
{
    /// <summary>Holds the original open and notes its identity before it is processed.</summary>
    ISourceReplacementGuard Capture(string sourcePath);
}

/// <summary>One captured original; disposing it releases the file.</summary>
public interface ISourceReplacementGuard : IDisposable
{
    /// <summary>Removes the original once its output was verified; the notice says what happened.</summary>
    bool TryRemove(out string notice);
}

/// <summary>
/// Default replacement: the original stays open, readable but not writable by others, while it
/// is processed, and is deleted only while it is still the same single-link file.
/// </summary>
public sealed class WindowsSourceReplacementService : ISourceReplacementService
{
    /// <inheritdoc />
    public ISourceReplacementGuard Capture(string sourcePath) => SourceReplacementGuard.Open(sourcePath);
}

/// <summary>
/// Holds a read handle on the original from capture until disposal. The handle shares read and
/// delete but not write, so the file cannot be changed in place while it is processed, yet it can
/// still be deleted through its path.
/// </summary>
internal sealed class SourceReplacementGuard : ISourceReplacementGuard
{
    private readonly string _path;
    private readonly FileStream _stream;

    private SourceReplacementGuard(string path, FileStream stream, FileIdentitySnapshot identity)
    {
        _path = path;
        _stream = stream;
        Identity = identity;
    }

    /// <summary>
    /// Identity read from the open handle at capture time; the removal checks compare against it.
    /// </summary>
    public FileIdentitySnapshot Identity { get; }

    public static SourceReplacementGuard Open(string path)
    {
        var fullPath = Path.GetFullPath(path);
        PathSafety.RejectReparsePointsInExistingPath(fullPath);
        // A buffer size of 1 disables FileStream buffering; the stream is kept only for its
        // handle.
        var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1);
        // If reading the identity fails, the handle is closed before rethrowing, so no open file
        // is left behind.
        try { return new SourceReplacementGuard(fullPath, stream, FileIdentitySnapshot.Read(stream.SafeFileHandle)); }
        catch { stream.Dispose(); throw; }
    }

    public bool TryRemove(out string notice) => TryRemove(Identity, out notice);

    /// <summary>Deletes the file only while it still has the expected identity and a single link.</summary>
    public bool TryRemove(FileIdentitySnapshot expected, out string notice)
    {
        try
        {
            // Deletion needs three checks in turn. The handle must still show the captured
            // identity. The file must have exactly one link, so deleting it removes the data's
            // only name. The file now at the path must be the one the handle holds, since delete
            // sharing lets it be renamed or replaced in the meantime.
            var current = FileIdentitySnapshot.Read(_stream.SafeFileHandle);
            if (current != expected)
                notice = "Retained because the file changed after it was checked: " + _path;
            else if (current.NumberOfLinks != 1)
                notice = "Retained because the file has more than one hard link: " + _path;
            else
            {
                PathSafety.RejectReparsePointsInExistingPath(_path);
                if (!FileIdentitySnapshot.ReadPath(_path).IsSameFile(current))
                {
                    notice = "Retained because another file now stands at its path: " + _path;
                    return false;
                }
                // File.Delete can succeed while this guard's handle is open because that handle
                // grants delete sharing.
                File.Delete(_path);
                notice = "Removed after the output was verified. Removal is ordinary deletion and is not secure erasure.";
                return true;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            notice = "Retained because it could not be removed safely: " + exception.Message;
        }
        return false;
    }

    /// <summary>
    /// Releases the handle; the runner does this after TryRemove whether or not deletion happened.
    /// </summary>
    public void Dispose() => _stream.Dispose();
}

/// <summary>Sequential executor for a non-overlapping operation plan.</summary>
public sealed class OperationRunner
{
    private readonly IFileEncryptionService _files;
    private readonly ISourceReplacementService _replacement;
    private readonly IStorageSpaceProvider _storage;
    private readonly TimeProvider _time;
    /// <summary>
    /// Admits one run at a time; a second RunAsync while one is active fails immediately instead of
    /// waiting.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);

    /// <summary>Creates a runner; nullable implementations use safe defaults.</summary>
    public OperationRunner(
        IFileEncryptionService files,
        ISourceReplacementService? replacement = null,
        IStorageSpaceProvider? storage = null,
        TimeProvider? timeProvider = null)
    {
        _files = files;
        _replacement = replacement ?? new WindowsSourceReplacementService();
        _storage = storage ?? new DriveStorageSpaceProvider();
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Executes files one at a time; progress callbacks are best-effort and may be ignored by the caller.
    /// </summary>
    public async Task<OperationSummary> RunAsync(
        OperationPlan plan,
        ReadOnlyMemory<char> password,
        IProgress<OperationProgress>? progress = null,
        CancellationToken cancellationToken = default,
        IProcessingPause? pause = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (!plan.CanStart)
            throw new InvalidOperationException("The operation plan has blocking issues or no files.");
        // A zero timeout makes this a try-acquire. If it throws on cancellation the gate was never
        // taken, and the release in the finally below is not reached.
        if (!await _operationGate.WaitAsync(0, cancellationToken))
            throw new InvalidOperationException("Another operation is already running.");

        try
        {
        var results = new List<OperationItemResult>();
        var completedBytes = 0L;
        var operationStarted = _time.GetTimestamp();
        var lastProgressReport = operationStarted;
        for (var index = 0; index < plan.Files.Count; index++)
        {
            var item = plan.Files[index];
            // Cancellation observed between files marks this file and every later one as not
            // started.
            if (cancellationToken.IsCancellationRequested)
            {
                AddCancelled(plan.Files, index, results);
                break;
            }

            var currentReported = 0L;
            // InlineProgress calls back synchronously on the reporting thread. The callback clamps
            // the byte count to the planned size. It forwards a report only when the file is
            // finished or ProgressInterval has passed since the last one; for example, chunks
            // arriving every 20 ms pass about one report in five.
            var fileProgress = new InlineProgress<EncryptionProgress>(value =>
            {
                currentReported = Math.Clamp(value.FileBytesProcessed, 0, item.SourceBytes);
                var now = _time.GetTimestamp();
                if (value.FileBytesProcessed < value.FileLength
                    && _time.GetElapsedTime(lastProgressReport, now) < ProgressInterval)
                {
                    return;
                }
                lastProgressReport = now;
                ReportProgress(progress, plan, item, value.FileBytesProcessed, value.FileLength, completedBytes, currentReported, results.Count, operationStarted);
            });
            // Set only after encryption or decryption returns, so cleanup deletes an output this
            // run produced and never a file that was already there.
            var outputCommittedByThisRun = false;
            ISourceReplacementGuard? sourceGuard = null;
            try
            {
                // After any pause, the original is captured before the disk check and processing,
                // so the guard's identity snapshot predates every read of the source.
                if (pause is not null)
                    await pause.WaitWhilePausedAsync(cancellationToken);
                // Disk space is checked here as well as in the plan, because free space
                // can change between planning and this file's processing turn.
                if (plan.Retention == SourceRetention.ReplaceOriginals)
                    sourceGuard = _replacement.Capture(item.SourcePath);

                EnsureCurrentDiskSpace(item);
                if (plan.Mode == OperationMode.Encrypt)
                {
                    await _files.EncryptFileAsync(item.SourcePath, item.DestinationPath, password, fileProgress, cancellationToken, pause);
                    outputCommittedByThisRun = true;
                    // Verify takes the encrypted file first and the plain file second, which is
                    // why the arguments swap between the two modes.
                    await _files.VerifyFileAsync(item.DestinationPath, item.SourcePath, password, cancellationToken, pause);
                }
                else
                {
                    await _files.DecryptFileAsync(item.SourcePath, item.DestinationPath, password, fileProgress, cancellationToken, pause);
                    outputCommittedByThisRun = true;
                    await _files.VerifyFileAsync(item.SourcePath, item.DestinationPath, password, cancellationToken, pause);
                }

                // The original is removed only after verification returned without throwing. A
                // retained original is reported through the notice, not as a failure.
                var replaced = false;
                string? sourceSecurityNotice;
                if (sourceGuard is not null)
                    replaced = sourceGuard.TryRemove(out sourceSecurityNotice);
                else
                    sourceSecurityNotice = "Original preserved by user choice.";

                results.Add(new OperationItemResult(
                    item.SourcePath,
                    item.DestinationPath,
                    OperationItemStatus.Success,
                    null,
                    replaced,
                    sourceSecurityNotice));
                // Completed bytes are capped at the plan total, so overall progress cannot exceed
                // it.
                completedBytes = Math.Min(plan.TotalSourceBytes, completedBytes + item.SourceBytes);
                // A final report for the finished file, with the current-file count at zero since
                // its bytes are now in completedBytes.
                ReportProgress(progress, plan, item, item.SourceBytes, item.SourceBytes, completedBytes, 0, results.Count, operationStarted);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Matches only when this run's token was cancelled. The interrupted file is
                // recorded as cancelled, with any output it committed deleted, and every later
                // file as not started.
                var deleteFailure = outputCommittedByThisRun ? DeleteUnverifiedOutput(item.DestinationPath) : null;
                results.Add(new OperationItemResult(item.SourcePath, item.DestinationPath, OperationItemStatus.Cancelled,
                    deleteFailure is null ? "Cancelled by the user." : "Cancelled by the user. Cleanup also failed: " + deleteFailure, false));
                AddCancelled(plan.Files, index + 1, results);
                break;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or PencFormatException
                                                   or PencAuthenticationException or CryptographicException)
            {
                // An output committed by this run is removed rather than letting a
                // later identical run skip it as existing.
                var deleteFailure = outputCommittedByThisRun ? DeleteUnverifiedOutput(item.DestinationPath) : null;
                // Any cleanup failure text is appended to the original error, and an empty message
                // is replaced with a generic one.
                var sanitizedError = SanitizeError(deleteFailure is null ? exception.Message : exception.Message + " Cleanup also failed: " + deleteFailure);
                results.Add(new OperationItemResult(item.SourcePath, item.DestinationPath, OperationItemStatus.Failure, sanitizedError, false));
                // The failed file's bytes still count as completed, so overall progress keeps
                // moving toward the total while the run continues with the next file.
                completedBytes = Math.Min(plan.TotalSourceBytes, completedBytes + item.SourceBytes);
            }
            catch (OutOfMemoryException)
            {
                // Memory exhaustion ends the whole run instead of moving on, and the remaining
                // files are marked as not started.
                if (outputCommittedByThisRun)
                    DeleteUnverifiedOutput(item.DestinationPath);
                results.Add(new OperationItemResult(item.SourcePath, item.DestinationPath, OperationItemStatus.Failure, "Processing stopped because the operating system could not provide the required bounded buffers.", false));
                AddCancelled(plan.Files, index + 1, results);
                break;
            }
            finally
            {
                // Disposing the guard releases the original's handle on every path, after any
                // removal attempt.
                sourceGuard?.Dispose();
            }
        }

        // The summary pairs the per-file results with the skips decided at planning time.
        return new OperationSummary(results, plan.Skips);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Skipped for relative destinations. Otherwise it compares this one file's expected output
    /// size with the free space now, throwing an IOException that the per-file catch records as a
    /// failure.
    /// </summary>
    private void EnsureCurrentDiskSpace(PlannedFile item)
    {
        if (!Path.IsPathRooted(item.DestinationPath))
            return;

        var available = _storage.GetAvailableBytes(item.DestinationPath);
        if (available < item.OutputBytes)
        {
            throw new IOException($"Insufficient disk space before processing {item.SourcePath}. " +
                $"Approximately {item.OutputBytes:N0} bytes are required; {available:N0} are available.");
        }
    }

    private void ReportProgress(
        IProgress<OperationProgress>? progress,
        OperationPlan plan,
        PlannedFile item,
        long fileBytes,
        long fileLength,
        long completedBytes,
        long currentBytes,
        int completedFiles,
        long started)
    {
        if (progress is null)
            return;

        // Overall processed bytes are the finished files plus the current file's progress, capped
        // at the plan total.
        var processed = Math.Min(plan.TotalSourceBytes, completedBytes + currentBytes);
        var elapsed = _time.GetElapsedTime(started);
        TimeSpan? eta = null;
        // Example: 10 s elapsed with 25 of 100 bytes processed gives 10 × 75 / 25 = 30 s
        // remaining. No estimate is made in the first 2 seconds, before any bytes, or once
        // processed reaches the total, and an estimate too large for TimeSpan is dropped.
        if (elapsed >= TimeSpan.FromSeconds(2) && processed > 0 && processed < plan.TotalSourceBytes)
        {
            var estimatedSeconds = elapsed.TotalSeconds * (plan.TotalSourceBytes - processed) / processed;
            if (double.IsFinite(estimatedSeconds) && estimatedSeconds <= TimeSpan.MaxValue.TotalSeconds)
                eta = TimeSpan.FromSeconds(estimatedSeconds);
        }
        progress.Report(new OperationProgress(
            item.SourcePath,
            fileBytes,
            fileLength,
            processed,
            plan.TotalSourceBytes,
            completedFiles,
            plan.Files.Count,
            elapsed,
            eta));
    }

    private sealed class InlineProgress<T> : IProgress<T>
    {
        private readonly Action<T> _action;

        public InlineProgress(Action<T> action)
        {
            _action = action;
        }

        public void Report(T value) => _action(value);
    }

    /// <summary>
    /// Appends a cancelled, not-started result for each file from start to the end of the plan.
    /// </summary>
    private static void AddCancelled(
        IReadOnlyList<PlannedFile> files,
        int start,
        List<OperationItemResult> results)
    {
        for (var index = start; index < files.Count; index++)
        {
            results.Add(new OperationItemResult(
                files[index].SourcePath,
                files[index].DestinationPath,
                OperationItemStatus.Cancelled,
                "Not started because the operation was cancelled.",
                false));
        }
    }

    private static string SanitizeError(string? message)
    {
        // A blank or missing message is replaced so every failure result carries text.
        if (!string.IsNullOrWhiteSpace(message))
            return message;
        return "The operation failed without additional details.";
    }

    /// <summary>
    /// Removes a newly-created committed destination after processing or verification fails.
    /// Callers must only pass files created by the current operation, never a pre-existing
    /// skip condition or an unverified source.
    /// </summary>
    private static string? DeleteUnverifiedOutput(string path)
    {
        // Returns null when the file is absent or was deleted, otherwise the cleanup error text
        // for the caller to append.
        try
        {
            if (File.Exists(path))
                File.Delete(path);
            return null;
        }
        catch (Exception cleanupException) when (cleanupException is IOException or UnauthorizedAccessException)
        {
            return cleanupException.Message;
        }
    }

    // A timestamp throttle keeps cross-thread dispatchers and
    // collection replacement cost bounded while still reporting every file.
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(100);
}

namespace PowerEncrypterPro.Core;

/// <summary>
/// Lets long-running work wait at safe points while the user has paused it.
/// </summary>
public interface IProcessingPause
{
    /// <summary>
    /// Completes at once unless processing is paused; otherwise when it is resumed.
    /// </summary>
    Task WaitWhilePausedAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Provides cooperative pause semantics for long-running filesystem operations.
/// </summary>
public sealed class ProcessingPauseController : IProcessingPause
{
    private readonly object _sync = new();
    /// <summary>
    /// Null means running; a pending source means paused, and its task completes on resume. It is
    /// read and written only under _sync.
    /// </summary>
    private TaskCompletionSource? _resumeSignal;

    /// <summary>
    /// Gets a value indicating whether processing is currently paused.
    /// </summary>
    public bool IsPaused
    {
        get
        {
            lock (_sync)
            {
                return _resumeSignal is not null;
            }
        }
    }

    /// <summary>
    /// Requests that active processing pauses before the next item begins.
    /// </summary>
    /// <returns>True when a new pause was requested; otherwise, false when already paused.</returns>
    public bool Pause()
    {
        lock (_sync)
        {
            if (_resumeSignal is not null)
            {
                return false;
            }

            // Waiters' continuations run asynchronously, so Resume returns without running resumed
            // work inline.
            _resumeSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            return true;
        }
    }

    /// <summary>
    /// Requests that paused processing continues.
    /// </summary>
    /// <returns>True when processing was paused and resumed; otherwise, false.</returns>
    public bool Resume()
    {
        TaskCompletionSource? resumeSignal;
        lock (_sync)
        {
            // The signal is swapped out under the lock and completed outside it, so no
            // continuation runs while _sync is held.
            resumeSignal = _resumeSignal;
            _resumeSignal = null;
        }

        return resumeSignal?.TrySetResult() == true;
    }

    /// <summary>
    /// Suspends the caller only while pause is requested.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token for the caller.</param>
    /// <returns>A task that completes when processing is resumed.</returns>
    public async Task WaitWhilePausedAsync(CancellationToken cancellationToken = default)
    {
        Task? resumeTask;
        lock (_sync)
        {
            // The task is read under the lock and awaited outside it; a Pause after this read
            // takes effect at this caller's next wait.
            resumeTask = _resumeSignal?.Task;
        }

        if (resumeTask is not null)
        {
            // Cancellation ends only this caller's wait; the pause stays in force for everyone
            // else.
            await resumeTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}

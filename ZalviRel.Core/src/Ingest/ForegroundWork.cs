namespace ZalviRel.Core.Ingest;

/// <summary>
/// Counts live foreground jobs; <see cref="WaitUntilIdleAsync"/> completes once none remain.
/// </summary>
public sealed class ForegroundWork
{
    /// <summary>
    /// Guards _running and the swap of _idle together, so a waiter never reads a source that is
    /// about to be replaced.
    /// </summary>
    private readonly Lock _gate = new();
    private int _running;

    /// <summary>Replaced at the 0->1 edge, so at construction a waiter returns immediately.</summary>
    private TaskCompletionSource _idle = CompletedSource();

    /// <summary>Whether any job holds a <see cref="Begin"/> lease.</summary>
    public bool IsBusy { get { lock (_gate) return _running > 0; } }

    /// <summary>Takes the lease; disposing releases it, at most once.</summary>
    public IDisposable Begin()
    {
        // Only the first lease of a busy spell makes a new source. Later leases share it, so one
        // source completes once for the whole spell, not once per job.
        lock (_gate)
            if (_running++ == 0)
                _idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // Each lease gets its own Scope, so a double dispose of one lease cannot release another
        // job's count.
        return new Scope(this);
    }

    /// <summary>Completes once no lease is held - at once when none is.</summary>
    public Task WaitUntilIdleAsync(CancellationToken cancellationToken = default)
    {
        Task idle;

        lock (_gate)
        {
            if (_running == 0) return Task.CompletedTask;
            idle = _idle.Task;
        }

        // Cancelling ends only this wait; the jobs and the shared source are left as they are.
        return idle.WaitAsync(cancellationToken);
    }

    private void End()
    {
        TaskCompletionSource? rerouted = null;

        lock (_gate)
            if (_running > 0 && --_running == 0)
                rerouted = _idle;

        // Completed outside the lock; the source runs continuations asynchronously, so waiters
        // never resume while End still holds the gate.
        rerouted?.TrySetResult();
    }

    private static TaskCompletionSource CompletedSource()
    {
        var source = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        source.SetResult();
        return source;
    }

    private sealed class Scope(ForegroundWork owner) : IDisposable
    {
        private ForegroundWork? _owner = owner;

        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.End();
    }
}

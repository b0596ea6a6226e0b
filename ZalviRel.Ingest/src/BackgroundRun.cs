using ZalviRel.Core.Ingest;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Ingest;

/// <summary>
/// The one background run of its kind the application allows at a time: it runs in a scope of its
/// own, and tells its listeners how far it got and how it ended.
/// </summary>
public abstract class BackgroundRun<TProgress, TResult>(IServiceScopeFactory scopes, ILogger logger)
    where TProgress : class
    where TResult : class
{
    private readonly Lock _gate = new();
    private CancellationTokenSource? _cancellation;

    /// <summary>The running work's progress; null while none runs.</summary>
    public TProgress Current { get; private set; } = null!;

    /// <summary>The finished run's result; null until one ends, and while the next one runs.</summary>
    public TResult LastResult { get; private set; } = null!;

    public event Action? Changed;

    public void Cancel()
    {
        lock (_gate) _cancellation?.Cancel();
    }

    /// <summary>Starts the work unless a run is under way; <paramref name="starting"/> runs once the run is claimed.</summary>
    protected bool TryStart(TProgress first, Func<IServiceProvider, IProgress<TProgress>, CancellationToken, Task<TResult>> work, Action? starting = null)
    {
        CancellationTokenSource cancellation;
        lock (_gate)
        {
            if (_cancellation is not null) return false;
            _cancellation = cancellation = new CancellationTokenSource();
            Current = first;
            LastResult = null!;
            starting?.Invoke();
        }

        Changed?.Invoke();
        _ = Task.Run(() => RunAsync(work, cancellation));
        return true;
    }

    /// <summary>The result a run that threw ends with; by default none.</summary>
    protected virtual TResult Failed(Exception exception) => null!;

    private async Task RunAsync(Func<IServiceProvider, IProgress<TProgress>, CancellationToken, Task<TResult>> work, CancellationTokenSource cancellation)
    {
        TResult result;
        try
        {
            using var scope = scopes.CreateScope();
            result = await work(scope.ServiceProvider, new DelegateProgress<TProgress>(progress =>
            {
                Current = progress;
                Changed?.Invoke();
            }), cancellation.Token);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "{Run} failed.", GetType().Name);
            result = Failed(exception);
        }

        lock (_gate)
        {
            LastResult = result;
            Current = null!;
            _cancellation = null;
        }

        cancellation.Dispose();
        Changed?.Invoke();
    }
}

using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Work;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Media.Checks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;

namespace ZalviRel.Media.Maintenance;

/// <inheritdoc cref="IShootingCheckRunner" />
/// <remarks>
/// The queue belongs here rather than in `ShootingCheckService`: the service's lifetime is a
/// request's, and the worker that must never start two sweeps at once has to outlive one.
/// </remarks>
public sealed partial class ShootingCheckRunner : IShootingCheckRunner, IDisposable
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<ShootingCheckRunner> _logger;
    private readonly Task _worker;

    // Only one is queued or running at a time, so one of each is enough.
    private readonly Channel<(Guid ShootingId, string Title, CancellationTokenSource Run)> _work =
        Channel.CreateUnbounded<(Guid, string, CancellationTokenSource)>();

    private readonly CancellationTokenSource _shutdown = new();
    private CancellationTokenSource? _run;
    private int _busy;

    /// <inheritdoc />
    public Guid? ShootingId { get; private set; }

    /// <inheritdoc />
    public ShootingCheckProgress? Current { get; private set; }

    /// <inheritdoc />
    public ShootingCheckResult? LastResult { get; private set; }

    /// <inheritdoc />
    public Guid? LastShootingId { get; private set; }

    /// <inheritdoc />
    public event Action? Changed;

    public ShootingCheckRunner(IServiceScopeFactory scopes, ILogger<ShootingCheckRunner> logger)
    {
        _scopes = scopes;
        _logger = logger;
        _worker = Task.Run(ProcessAsync);
    }

    /// <inheritdoc />
    public bool TryStart(Guid shootingId, string shootingTitle)
    {
        // The compare-exchange claims the single slot atomically; a second caller while one check
        // is queued or running gets false. An empty id is refused before claiming.
        if (shootingId == Guid.Empty || Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            return false;
        }

        // New work means old findings describe hashes that may now mean something else.
        LastResult = null;
        LastShootingId = null;
        ShootingId = shootingId;
        Current = new ShootingCheckProgress(0, 0, null);

        // Linked to shutdown so disposing the runner also cancels the running check.
        var run = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        // Published before queuing so Cancel can reach a run that hasn't started yet.
        Volatile.Write(ref _run, run);
        Changed?.Invoke();

        _work.Writer.TryWrite((shootingId, shootingTitle, run));
        return true;
    }

    /// <inheritdoc />
    public void Cancel()
    {
        try
        {
            // A null read means nothing is running, and the call does nothing.
            Volatile.Read(ref _run)?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The run finished between the read and the cancel — nothing left to stop.
        }
    }

    private async Task ProcessAsync()
    {
        try
        {
            await foreach (var (shootingId, title, run) in _work.Reader.ReadAllAsync(_shutdown.Token))
            {
                await RunOneAsync(shootingId, title, run);
            }
        }
        catch (OperationCanceledException)
        {
            // Host shutdown.
        }
    }

    private async Task RunOneAsync(Guid shootingId, string title, CancellationTokenSource run)
    {
        using var scope = _scopes.CreateScope();

        // Jobs is optional — a host that never records queue activity still runs checks.
        var activity = scope.ServiceProvider.GetService<IBackgroundActivity>();
        var job = activity?.Start(BackgroundJobKind.Check, title) ?? Guid.Empty;

        try
        {
            var result = await scope.ServiceProvider.GetRequiredService<ShootingCheckService>()
                .CheckAsync(shootingId, new JobProgress(this, activity, job), run.Token);

            LastResult = result;
            LastShootingId = shootingId;
            activity?.Finish(job, result.Clean ? null : "check.findings");
        }
        catch (Exception exception)
        {
            // The scope is this worker's own, so a failure here cannot surface to the
            // request that started it — which has long since returned.
            activity?.Finish(job, exception is OperationCanceledException ? null : "check.failed");
            LogCheckFailed(exception);
        }
        finally
        {
            // The reference is cleared before dispose so Cancel sees null rather than a disposed
            // source where possible; the catch in Cancel handles the race that remains.
            Volatile.Write(ref _run, null);
            run.Dispose();

            Current = null;
            ShootingId = null;
            // The slot is released last, after state is reset, so a new TryStart never sees stale
            // progress or id.
            Interlocked.Exchange(ref _busy, 0);
            Changed?.Invoke();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Completing the writer ends ReadAllAsync; cancelling shutdown stops a wait in progress
        // and the current run.
        _work.Writer.TryComplete();
        _shutdown.Cancel();
        try
        {
            // The wait is bounded at five seconds so disposal can't hang on a slow check.
            _worker.Wait(TimeSpan.FromSeconds(5));
        }
        catch (Exception exception) when (exception is OperationCanceledException or AggregateException)
        {
            // Shutdown is winning; the queue dies with the process.
        }

        _shutdown.Dispose();
    }

    /// <summary>
    /// Mirrors a check's per-file progress onto one job row, so the menu's one mutual-exclusion rule covers a check too.
    /// </summary>
    private sealed class JobProgress(ShootingCheckRunner runner, IBackgroundActivity? activity, Guid jobId) : IProgress<ShootingCheckProgress>
    {
        public void Report(ShootingCheckProgress value)
        {
            // Updates the runner's snapshot, the optional job row and listeners on every report.
            runner.Current = value;
            activity?.Report(jobId, value.Files, value.TotalFiles, value.CurrentName);
            runner.Changed?.Invoke();
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "The shooting check failed.")]
    private partial void LogCheckFailed(Exception exception);
}

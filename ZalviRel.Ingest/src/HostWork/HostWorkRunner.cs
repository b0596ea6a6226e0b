using ZalviRel.Core.Configuration;
using ZalviRel.Core.Work;
using ZalviRel.Interfaces.Analysis;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Hosts;
using ZalviRel.Interfaces.Work;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Ingest.HostWork;

/// <summary>
/// Pulls whatever work this host may do from the catalog and runs it as a host service: on
/// launch, and again whenever the runner's timer wakes it. Alongside, a heartbeat keeps the
/// host's own row in the catalog current, so the queue reflects what the machine can do.
///
/// <para>
/// Several hosts on one catalog share the queue. The pass only works a shooting once it has
/// claimed it (<see cref="IHostWorkRepository.TryClaimAsync"/>), which is what keeps two
/// hosts off the same shooting. The lease is kept alive while the pass runs and released
/// when it ends, or simply runs out if the host goes away mid-pass.
/// </para>
/// </summary>
public sealed partial class HostWorkRunner : IDisposable
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<HostWorkRunner> _logger;

    /// <summary>How often this host re-reads the queue and refreshes its row.</summary>
    private readonly TimeSpan _interval;

    private readonly CancellationTokenSource _shutdown = new();
    private readonly Task _worker;
    private readonly Task _heartbeat;
    private bool _disposed;

    public HostWorkRunner(
        IServiceScopeFactory scopes,
        ILogger<HostWorkRunner> logger,
        TimeSpan? interval = null)
    {
        _scopes = scopes;
        _logger = logger;
        // The same interval drives both the heartbeat and the queue passes.
        _interval = interval ?? HostWorkDefaults.PollInterval;
        // Both loops start while the constructor runs, before anything outside can hold the
        // instance, and they first run immediately instead of waiting for the first tick.
        _heartbeat = Task.Run(() => HeartbeatAsync(_shutdown.Token));
        _worker = Task.Run(() => LoopAsync(_shutdown.Token));
    }

    /// <summary>The queue reader's task.</summary>
    internal Task Worker => _worker;

    /// <summary>
    /// Keeps this host's row in the catalog current, so the queue reflects what the machine
    /// can do right now. Errors are swallowed — the next beat writes the row again anyway.
    /// </summary>
    private async Task HeartbeatAsync(CancellationToken cancellationToken)
    {
        // The first beat is written right away because the loop checks its wait at the end.
        using var beat = new PeriodicTimer(_interval);

        do
        {
            try
            {
                using var scope = _scopes.CreateScope();
                var services = scope.ServiceProvider;

                // The row's name and whether this host can take render orders.
                var renders = services.GetServices<IHostWorkHandler>()
                    .Any(handler => handler.Kind == HostWorkKind.Render);

                await services.GetRequiredService<IHostInventoryRepository>().TouchHostAsync(
                    HostIdentity.Id, HostIdentity.Name, canRender: renders, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation caused by shutdown ends the loop. Cancellation from anywhere
                // else is logged like any other error.
                return;
            }
            catch (Exception exception)
            {
                LogHeartbeatFailed(exception);
            }
        }
        while (await SafeWaitAsync(beat, cancellationToken));
    }

    private async Task LoopAsync(CancellationToken cancellationToken)
    {
        using var beat = new PeriodicTimer(_interval);

        do
        {
            try
            {
                await PassAsync(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                LogPassFailed(exception);
            }
        }
        while (await SafeWaitAsync(beat, cancellationToken));
    }

    private static async Task<bool> SafeWaitAsync(PeriodicTimer beat, CancellationToken cancellationToken)
    {
        try
        {
            // Returns false once the timer is disposed. Cancellation is also turned into false, so
            // the loops end without throwing.
            return await beat.WaitForNextTickAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    private async Task PassAsync(CancellationToken cancellationToken)
    {
        using var scope = _scopes.CreateScope();
        var services = scope.ServiceProvider;

        var handlers = services.GetServices<IHostWorkHandler>().ToList();

        // With no handlers the settings and the queue are never read.
        if (handlers.Count == 0)
        {
            return;
        }

        var accept = HostWorkDefaults.ParseAcceptWork(await services.GetRequiredService<ISettingsRepository>()
            .GetValueAsync("AnalysisAcceptRemoteWork", cancellationToken));

        // Handlers that require accepted work run only while the AnalysisAcceptRemoteWork setting
        // allows it.
        var active = handlers
            .Where(handler => accept || !handler.RequiresAcceptWork)
            .ToList();

        if (active.Count == 0)
        {
            return;
        }

        var work = services.GetRequiredService<IHostWorkRepository>();

        // What this host can do is whatever it has a handler for, and for analyses whichever
        // models its analyzers run.
        var offers = await work.GetPendingWorkAsync(
            HostIdentity.Id,
            [.. active.Select(handler => handler.Kind).Distinct()],
            [.. services.GetServices<IAssetAnalyzer>()
                .Select(analyzer => new HostAnalyzerDescriptor(analyzer.Kind, analyzer.ModelKey))],
            cancellationToken);

        // Work that needs no permission to accept comes first; otherwise the kinds keep the
        // catalog's order, and within a kind the first shooting the handler can take is run.
        foreach (var kind in offers.Select(entry => entry.Kind).Distinct().OrderBy(kind =>
            active.First(entry => entry.Kind == kind).RequiresAcceptWork))
        {
            var handler = active.First(entry => entry.Kind == kind);
            // Only shootings the handler accepts through CanTake are considered; if none
            // qualifies, this kind is skipped for the pass and is read again at the next tick.
            var offer = offers.FirstOrDefault(entry =>
                entry.Kind == kind && handler.CanTake(entry.ShootingId));

            if (offer is not null)
            {
                // Kinds are worked one after another, so one slow shooting delays the rest of the
                // pass.
                await RunClaimedAsync(work, handler, offer, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Takes one shooting's work, works it, and hands the claim back. The lease runs out on
    /// its own, so hosts that die mid-pass stop holding their shootings, and is renewed for
    /// as long as the pass runs. The run is closed either way.
    /// </summary>
    private async Task RunClaimedAsync(
        IHostWorkRepository work,
        IHostWorkHandler handler,
        PendingHostWork offer,
        CancellationToken cancellationToken)
    {
        if (!await work.TryClaimAsync(offer.Kind, offer.ShootingId, HostIdentity.Id, HostWorkDefaults.ClaimLease, cancellationToken))
        {
            // Another host got to it between the listing and the claim, or still holds a
            // lease from before.
            return;
        }

        LogWorkStarted(offer.Kind, offer.PendingCount, offer.ShootingTitle);
        Guid runId;

        try
        {
            runId = await work.StartRunAsync(
                offer.Kind,
                offer.ShootingId,
                offer.ShootingTitle,
                HostIdentity.Id,
                HostIdentity.Name,
                offer.PendingCount,
                cancellationToken);
        }
        catch
        {
            // Give the shooting straight back rather than freezing the other hosts out for
            // the rest of the lease.
            await work.ReleaseAsync(
                offer.Kind, offer.ShootingId, HostIdentity.Id, CancellationToken.None);
            throw;
        }

        using var running = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Begins renewing only after the run has started. The first renewal comes one
        // ClaimRefreshInterval after the claim, so that interval has to stay shorter than
        // ClaimLease.
        var refresh = RefreshClaimAsync(work, offer, running.Token);
        var reporter = new ThrottledProgress(work, runId);
        // Starts as Failed, so any exception from the handler other than cancellation is recorded
        // as a failure.
        WorkRunOutcome outcome = WorkRunOutcome.Failed;

        try
        {
            // The handler receives the outer token, not running.Token. Cancelling the refresh
            // therefore never stops the work itself.
            var done = await handler.RunAsync(offer.ShootingId, reporter, cancellationToken);
            outcome = done ? WorkRunOutcome.Completed : WorkRunOutcome.Incomplete;
            LogWorkFinished(offer.Kind, offer.ShootingTitle, done);
        }
        catch (OperationCanceledException)
        {
            // Recorded even when cancellation came from inside the handler, not only from
            // shutdown. The exception is rethrown, so the loop either stops or logs the failed
            // pass.
            outcome = WorkRunOutcome.Cancelled;
            throw;
        }
        finally
        {
            await running.CancelAsync();
            // The refresh loop must stop before the release. Otherwise a renewal still in flight
            // could land after the release and give back a lease this host no longer wants.
            await refresh.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

            // Hand the shooting back first, so a host queued behind this one is not waiting
            // on how long the log's closing line takes to land.
            await work.ReleaseAsync(
                offer.Kind, offer.ShootingId, HostIdentity.Id, CancellationToken.None);

            // A throttled report may still be in flight.
            await reporter.Pending.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

            try
            {
                // CancellationToken.None is used so that a run cancelled by shutdown is still
                // closed with its outcome. Any failure is logged and swallowed so it cannot hide
                // the exception thrown by the handler.
                await work.FinishRunAsync(runId, outcome, reporter.Done, CancellationToken.None);
            }
            catch (Exception exception)
            {
                LogRunNotClosed(offer.ShootingTitle, exception);
            }
        }
    }

    /// <summary>
    /// Renews a shooting's claim for as long as the work runs, so only a host that has gone
    /// away loses it. A renewal lost to a brief error is retried at the next beat.
    /// </summary>
    private async Task RefreshClaimAsync(
        IHostWorkRepository work,
        PendingHostWork offer,
        CancellationToken cancellationToken)
    {
        using var beat = new PeriodicTimer(HostWorkDefaults.ClaimRefreshInterval);

        while (await SafeWaitAsync(beat, cancellationToken))
        {
            try
            {
                // The result is ignored. If the lease was lost and another host took the shooting,
                // this host keeps working until the handler returns.
                await work.TryClaimAsync(
                    offer.Kind, offer.ShootingId, HostIdentity.Id, HostWorkDefaults.ClaimLease, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                LogRefreshFailed(offer.ShootingTitle, exception);
            }
        }
    }

    /// <summary>
    /// Passes one run's progress on to the catalog at most once per report interval, and
    /// keeps the last count done for closing the run.
    /// </summary>
    private sealed class ThrottledProgress : IProgress<HostWorkProgress>
    {
        private readonly IHostWorkRepository _work;
        private readonly Guid _runId;
        private long _lastReport = -1;

        public ThrottledProgress(IHostWorkRepository work, Guid runId)
        {
            _work = work;
            _runId = runId;
            Pending = Task.CompletedTask;
        }

        public int Done { get; private set; }

        public Task Pending { get; private set; }

        public void Report(HostWorkProgress value)
        {
            Done = value.Done;

            var now = Environment.TickCount64;
            // The first report always goes through because _lastReport starts at -1. For example,
            // with a 2 s interval, reports at 0, 500 and 2100 ms send only the first and the last.
            // Done is still updated every time.
            if (_lastReport >= 0 && now - _lastReport < HostWorkDefaults.RunReportInterval.TotalMilliseconds)
            {
                return;
            }

            _lastReport = now;

            // The report is not awaited, so the handler is never held up by the catalog. A report
            // that is dropped because of throttling is still reflected in Done when the run
            // closes.
            Pending = _work.ReportRunAsync(_runId, value.Done, value.Total, CancellationToken.None);
        }
    }

    #region logs

    [LoggerMessage(Level = LogLevel.Information, Message = "Took on {Kind} for {Count} asset(s) of {Shooting}.")]
    private partial void LogWorkStarted(HostWorkKind kind, int count, string shooting);

    [LoggerMessage(Level = LogLevel.Information, Message = "Finished {Kind} for {Shooting} (complete: {Done}).")]
    private partial void LogWorkFinished(HostWorkKind kind, string shooting, bool done);

    [LoggerMessage(Level = LogLevel.Debug, Message = "The heartbeat to the catalog failed.")]
    private partial void LogHeartbeatFailed(Exception exception);

    [LoggerMessage(Level = LogLevel.Debug, Message = "A pass over the catalog work queue failed.")]
    private partial void LogPassFailed(Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not refresh the claim on {Shooting}.")]
    private partial void LogRefreshFailed(string shooting, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not close the log line for {Shooting}.")]
    private partial void LogRunNotClosed(string shooting, Exception exception);

    #endregion

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Cancelling stops both loops and any running handler.
        _shutdown.Cancel();

        try
        {
            // Waits at most 5 s. A handler still running after that keeps going in the background
            // while the token source is disposed beneath it.
            Task.WaitAll([_worker, _heartbeat], TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
            // Shutting down; the token is what actually stops them.
        }

        _shutdown.Dispose();
    }
}

using System.Collections.Concurrent;
using System.Threading.Channels;
using ZalviRel.Core.Analysis;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Interfaces.Analysis;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Work;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Analysis.Services;

public sealed partial class AssetAnalysisQueue : IAssetAnalysisQueue, IDisposable
{
    /// <summary>
    /// The channel carries only ids; duplicates are filtered by _waiting before a write, so an
    /// asset is queued at most once until a worker picks it up.
    /// </summary>
    private readonly Channel<Guid> _work = Channel.CreateUnbounded<Guid>();
    private readonly IServiceScopeFactory _scopes;
    /// <summary>
    /// Holds ids written but not yet taken by a worker. An id is removed as soon as a worker starts
    /// on it, so the same asset can be queued again while it is being analysed.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _waiting = new();
    private readonly ILogger<AssetAnalysisQueue> _logger;
    private readonly Task _worker;

    /// <summary>The job the current run reports to. It keeps its id until the queue empties; empty while no run is open.</summary>
    private Guid _job;

    /// <summary>The run's running totals, in assets queued and assets handled, reported alongside the id.</summary>
    private long _queuedTotal;
    private long _doneTotal;

    /// <summary>The shootings the run analysed assets of. Their groups are rebuilt once the queue empties, off the per-asset path.</summary>
    private readonly ConcurrentDictionary<Guid, byte> _touchedShootings = new();
    private readonly SemaphoreSlim _clustering = new(1, 1);
    private bool _disposed;
    private readonly ForegroundWork? _foreground;
    private readonly IBackgroundActivity? _activity;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Lock _tally = new();

    public AssetAnalysisQueue(IServiceScopeFactory scopes, ILogger<AssetAnalysisQueue> logger)
    {
        _scopes = scopes;
        _logger = logger;

        // Both read once for the lifetime of the process: an implementation does not change while the service is running.
        using (var scope = scopes.CreateScope())
        {
            _activity = scope.ServiceProvider.GetService<IBackgroundActivity>();
            _foreground = scope.ServiceProvider.GetService<ForegroundWork>();
        }

        _worker = Task.Run(ProcessAsync);
    }

    public void Enqueue(Guid assetId)
    {
        // A second request for an asset still waiting is dropped without counting, which keeps the
        // queued and done totals in step.
        if (!_waiting.TryAdd(assetId, 0))
            return;

        NoteQueued();
        // The unbounded channel accepts every write until Dispose completes it; after that,
        // TryWrite returns false, yet the asset has already been counted as queued.
        _work.Writer.TryWrite(assetId);
    }

    private void NoteQueued()
    {
        Guid trackerId;
        long done, total;
        // Opening the job and bumping the total happen under one lock, so two concurrent enqueues
        // cannot both start a job.
        using (_tally.EnterScope())
        {
            _queuedTotal++;
            if (_activity is not null && _job == Guid.Empty)
                _job = _activity.Start(BackgroundJobKind.Analysis, string.Empty);
            trackerId = _job;
            total = _queuedTotal;
            done = _doneTotal;
        }

        // Reporting happens outside the lock so a slow tracker never blocks enqueuing or workers.
        if (trackerId != Guid.Empty)
            _activity?.Report(trackerId, done, total, null, null);
    }

    private void NoteDone()
    {
        Guid trackerId;
        long done, total;
        bool drained;
        using (_tally.EnterScope())
        {
            _doneTotal++;
            done = _doneTotal;
            total = _queuedTotal;
            trackerId = _job;
            // The run closes when every queued asset has been handled. For example, 3 queued and
            // the third finishing gives done 3 >= total 3, so the totals reset to zero and the
            // next enqueue opens a new job.
            drained = done >= total;
            if (drained)
            {
                _doneTotal = 0;
                _queuedTotal = 0;
                _job = Guid.Empty;
            }
        }

        // Without a tracker no job id is ever assigned, so the counts are kept but never reported.
        if (trackerId == Guid.Empty)
            return;

        if (drained)
        {
            _activity?.Finish(trackerId, null);
        }
        else
        {
            _activity?.Report(trackerId, done, total, null, null);
        }
    }

    private async Task ProcessAsync()
    {
        try
        {
            var parallelism = await ReadParallelismAsync();
            LogWorkerStarted(parallelism);
            // ReadAllAsync ends only when the writer is completed or shutdown is cancelled, so
            // this loop runs for the lifetime of the service.
            await Parallel.ForEachAsync(_work.Reader.ReadAllAsync(_shutdown.Token),
                new ParallelOptions { MaxDegreeOfParallelism = parallelism, CancellationToken = _shutdown.Token },
                AnalyseSafelyAsync);
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            LogWorkerCrashed(e);
        }
    }

    private async ValueTask AnalyseSafelyAsync(Guid assetId, CancellationToken cancellationToken)
    {
        // Removal comes first, so an enqueue that arrives during analysis queues the asset again
        // instead of being lost.
        _waiting.TryRemove(assetId, out _);
        try
        {
            if (_foreground is not null)
            {
                // An operator's edit takes precedence over batch analysis: ordinary background work waits its turn.
                // The work already underway simply continues, so the delay is at most one asset per worker.
                await _foreground.WaitUntilIdleAsync(cancellationToken);
            }
            await AnalyseOneAsync(assetId, cancellationToken);
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
        catch (Exception e)
        {
            LogAssetFailed(assetId, e);
        }
        finally
        {
            // Runs even on failure or shutdown, so every queued asset is counted as done and the
            // run can still close.
            NoteDone();
        }

        // Bursts are rebuilt once the scan has nothing left waiting rather than after every asset: the comparison is
        // pairwise, so doing it per asset would repeat it for every member of a burst that is still growing.
        if (_work.Reader.CanCount && _work.Reader.Count == 0)
            await RebuildTouchedClustersAsync(cancellationToken);
    }

    private async Task RebuildTouchedClustersAsync(CancellationToken cancellationToken)
    {
        if (_touchedShootings.IsEmpty)
            return;

        // Only one rebuild runs at a time, so two workers that see an empty queue together do not
        // cluster the same shooting concurrently.
        await _clustering.WaitAsync(cancellationToken);
        try
        {
            foreach (var shootingId in _touchedShootings.Keys)
            {
                // TryRemove claims the shooting before work starts. If an asset of it finishes
                // during the rebuild, the shooting is added back and rebuilt on a later drain.
                if (!_touchedShootings.TryRemove(shootingId, out _))
                    continue;
                try
                {
                    // Each shooting gets its own scope, so a failure in one does not carry scoped
                    // state into the next.
                    using var scope = _scopes.CreateScope();
                    await scope.ServiceProvider.GetRequiredService<DuplicateClusterService>()
                        .ClusterShootingAsync(shootingId, cancellationToken);
                }
                catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
                {
                    // On shutdown the remaining shootings stay in the set, and the finally block
                    // still releases the semaphore.
                    return;
                }
                catch (Exception e)
                {
                    LogClusteringFailed(shootingId, e);
                }
            }
        }
        finally
        {
            _clustering.Release();
        }
    }

    private async Task AnalyseOneAsync(Guid assetId, CancellationToken cancellationToken)
    {
        using var scope = _scopes.CreateScope();
        var assets = scope.ServiceProvider.GetRequiredService<IAssetRepository>();
        var analyses = scope.ServiceProvider.GetRequiredService<IAssetAnalysisRepository>();

        var asset = await assets.GetByIdAsync(assetId, cancellationToken);
        // An asset deleted after it was queued is skipped, and its shooting is not marked for
        // regrouping.
        if (asset is null)
            return;

        // Only asks an analyser about a kind it has not already produced with this model version. A version changed
        // since the record was written still redoes the work.
        foreach (var analyzer in scope.ServiceProvider.GetServices<IAssetAnalyzer>())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (asset.Analyses.Any(record => record.Kind == analyzer.Kind && record.ModelKey == analyzer.ModelKey))
                continue;

            try
            {
                var produced = await analyzer.AnalyzeAsync(asset, cancellationToken);
                // Nothing produced leaves the kind unrecorded, so a later pass asks again.
                if (produced)
                    await analyses.SetAnalysisCompletedAsync(assetId, analyzer.Kind, analyzer.ModelKey, cancellationToken);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                // One analyser failing must not stop the others from producing what they can.
                LogAnalyzerFailed(analyzer.Kind, assetId, e);
            }
        }

        // Marked only after all analysers ran, so the new hash is in place by the time regrouping
        // reads it.
        if (asset.ShootingId is { } shootingId)
            _touchedShootings.TryAdd(shootingId, 0);
    }

    private async Task<int> ReadParallelismAsync()
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
            // Uses the shutdown token, so a dispose during startup cancels the read, and that
            // cancellation is not turned into a fallback.
            var value = await settings.GetValueAsync("AnalysisMaxParallelism", _shutdown.Token);
            return AnalysisDefaults.ParseMaxParallelism(value);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The queue must start even if the setting is unreadable; fall back to the cap.
            LogParallelismUnreadable(e);
            return AnalysisDefaults.DefaultMaxParallelism();
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        // Completing the writer first stops new ids; cancelling then ends the read loop and any
        // running analysis.
        _work.Writer.TryComplete();
        _shutdown.Cancel();
        try
        {
            // Waits at most five seconds; a worker still running after that is abandoned and
            // disposal goes on.
            _worker.Wait(TimeSpan.FromSeconds(5));
        }
        catch (Exception e) when (e is AggregateException or OperationCanceledException) { }
        _shutdown.Dispose();
        _clustering.Dispose();
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Asset analysis is running with {Parallelism} worker(s).")]
    private partial void LogWorkerStarted(int parallelism);

    [LoggerMessage(Level = LogLevel.Error, Message = "The asset analysis worker stopped unexpectedly.")]
    private partial void LogWorkerCrashed(Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Analysis of asset {AssetId} failed.")]
    private partial void LogAssetFailed(Guid assetId, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Rebuilding burst groups of shooting {ShootingId} failed.")]
    private partial void LogClusteringFailed(Guid shootingId, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Analyzer {Kind} failed for asset {AssetId}.")]
    private partial void LogAnalyzerFailed(AssetAnalysisKind kind, Guid assetId, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not read the analysis parallelism setting; using the default.")]
    private partial void LogParallelismUnreadable(Exception exception);
}

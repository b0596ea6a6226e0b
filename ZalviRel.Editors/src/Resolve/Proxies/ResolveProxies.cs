using ZalviRel.Core.Enums;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Storage.Backup;
using ZalviRel.Interfaces.Editing.Resolve;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Editors.Resolve.Proxies;

/// <summary>
/// Holds shoots out of Resolve until their footage has its proxy there, then releases them.
/// </summary>
/// <remarks>
/// The queue is kept in a settings entry, so a restart picks up the shoots that were still
/// waiting.
/// </remarks>
public sealed partial class ResolveProxies : IResolveProxies, IDisposable
{
    /// <summary>
    /// How often the queue is passed.
    /// </summary>
    internal static readonly TimeSpan Tick = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The failure code a shoot carries while some of the files it uses still have no proxy.
    /// </summary>
    internal const string IncompleteErrorCode = "proxies.incomplete";

    /// <summary>
    /// Guards _queue, _requeued and _current; never held across an await, so every await happens
    /// after the lock is left.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Admits one pass at a time; a tick that finds a pass still running skips instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _passGate = new(1, 1);
    /// <summary>
    /// Serialises writes of the settings entry, so two saves cannot interleave.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Guid> _queue = [];
    /// <summary>
    /// Shoots queued again while being built; read only when their build ends, to move them to the
    /// end of the queue.
    /// </summary>
    private readonly HashSet<Guid> _requeued = [];
    private readonly IServiceScopeFactory _scopes;
    private readonly TimeProvider _time;
    private readonly ILogger<ResolveProxies> _logger;
    /// <summary>
    /// The shoot a pass is building now, or null between builds.
    /// </summary>
    private Guid? _current;
    /// <summary>
    /// Set once by Dispose through Interlocked.Exchange, so a second Dispose does nothing.
    /// </summary>
    private int _disposed;

    public ResolveProxies(IServiceScopeFactory scopes, TimeProvider time, ILogger<ResolveProxies> logger)
    {
        _scopes = scopes;
        _time = time;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task BuildInTurnAsync(Guid shootingId, CancellationToken cancellationToken = default)
    {
        // The scope is only needed for the lookup and is disposed before the queue is touched.
        using (var scope = _scopes.CreateScope())
        {
            var shooting = await scope.ServiceProvider
                .GetRequiredService<IShootingRepository>().GetByIdAsync(shootingId, cancellationToken);
            // Unknown shoots and shoots of any other kind are never queued.
            if (shooting is not { Kind: ShootingKind.Video })
                return;
        }

        lock (_lock)
        {
            // A shoot is queued at most once; a repeat request only counts while it is being
            // built.
            if (_queue.Contains(shootingId))
            {
                // Being built right now? It has to be looked at once more, not left out.
                if (_current == shootingId)
                    _requeued.Add(shootingId);
                // Nothing in the queue changed, so no save is needed.
                return;
            }
            _queue.Add(shootingId);
        }
        // Saved outside the lock, because the save awaits the settings repository.
        await SaveAsync(cancellationToken);
    }

    /// <inheritdoc />
    public void Start() => _ = RunAsync(_stop.Token);

    /// <summary>
    /// The shoots the last run still had queued, in the turn they had waited.
    /// </summary>
    /// <remarks>
    /// Failure here is logged and swallowed: those shoots still get their proxies when they are
    /// opened in Resolve.
    /// </remarks>
    internal async Task ResumeAsync()
    {
        try
        {
            using var scope = _scopes.CreateScope();
            // The entry is comma-separated GUIDs; blank, unparsable and repeated entries are
            // dropped, and a missing entry gives an empty queue.
            var queued = (await scope.ServiceProvider
                    .GetRequiredService<ISettingsRepository>()
                    .GetValueAsync("ResolveProxiesQueue") ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(entry => Guid.TryParse(entry, out var id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();
            lock (_lock)
            {
                // The resumed shoots go ahead of anything queued since start-up, since they waited
                // longer; shoots already queued keep their current place.
                _queue.InsertRange(0, [.. queued.Where(id => !_queue.Contains(id))]);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            LogNotResumed(_logger, exception);
        }
    }

    /// <summary>
    /// Builds the queued shoots in turn until the queue is empty; returns at once while another
    /// pass is running.
    /// </summary>
    internal async Task PassAsync(CancellationToken cancellationToken)
    {
        // A zero timeout makes this a try-lock: false means another pass holds the gate.
        if (!await _passGate.WaitAsync(0, cancellationToken))
            return;
        try
        {
            while (true)
            {
                Guid shootingId;
                lock (_lock)
                {
                    if (_queue.Count == 0)
                        return;
                    // The head stays in the queue while it is built, so it is still there if the
                    // process stops mid-build and the saved entry includes it.
                    shootingId = _queue[0];
                    _current = shootingId;
                    // Clears a stale mark, so only requests made during this build count.
                    _requeued.Remove(shootingId);
                }
                try
                {
                    await BuildAsync(shootingId, cancellationToken);
                }
                catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // One shoot that would not build does not hold up the rest of the queue.
                    LogBuildError(_logger, shootingId, exception);
                }
                // Runs after both success and a logged failure, so a failing shoot leaves the
                // queue rather than blocking it forever.
                lock (_lock)
                {
                    _current = null;
                    _queue.Remove(shootingId);
                    // Queued again while it was being built: it goes to the end of the queue.
                    if (_requeued.Remove(shootingId))
                        _queue.Add(shootingId);
                }
                // Saved after each shoot, so a restart resumes from the next one.
                await SaveAsync(cancellationToken);
            }
        }
        finally
        {
            // Released even when cancellation or an unlogged exception ends the pass.
            _passGate.Release();
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        // Cancelling ends RunAsync's timer wait; the token source is disposed right after, so
        // nothing may read _stop.Token later.
        _stop.Cancel();
        _stop.Dispose();
        _saveGate.Dispose();
        _passGate.Dispose();
    }

    /// <summary>
    /// Hands a shoot over to the backup queue, when automatic backup is on, and to the Resolve
    /// projects.
    /// </summary>
    private static async Task AnnounceAsync(IServiceProvider services, ISettingsRepository settings, Guid shootingId, CancellationToken cancellationToken)
    {
        // The backup queue and project service are optional; when either is not registered, that
        // step is skipped.
        if (RemoteStorageDefaults.IsAutoBackupEnabled(await settings.GetValueAsync("AutoBackup", cancellationToken)))
            services.GetService<IBackupQueue>()?.Enqueue(shootingId);
        var projects = services.GetService<IResolveProjects>();
        if (projects is not null)
            await projects.EnsureInTurnAsync(shootingId, cancellationToken);
    }

    /// <summary>
    /// Resumes the last run's queue, then passes it on every tick.
    /// </summary>
    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // Resuming first lets the first tick already see the last run's shoots.
        await ResumeAsync();
        // Using the injected TimeProvider lets tests drive the ticks.
        using var timer = new PeriodicTimer(Tick, _time);
        // Cancellation ends the loop through an OperationCanceledException from the wait, which
        // Start's discarded task absorbs.
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            try
            {
                await PassAsync(cancellationToken);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                LogPassFailed(_logger, exception);
            }
        }
    }

    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        // Waits before taking the snapshot, so the last write reflects the newest queue.
        await _saveGate.WaitAsync(cancellationToken);
        try
        {
            string text;
            lock (_lock)
            {
                // Snapshot under the lock; the write itself happens outside it.
                text = string.Join(',', _queue);
            }
            using var scope = _scopes.CreateScope();
            await scope.ServiceProvider.GetRequiredService<ISettingsRepository>()
                .SetValueAsync("ResolveProxiesQueue", text, cancellationToken);
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>
    /// A source file and the proxy built from it.
    /// </summary>
    private sealed record ProxyJob(string Source, string Proxy);

    [LoggerMessage(Level = LogLevel.Information, Message = "Built {Built} Resolve proxies for video shoot {ShootingId}; {Failed} failed.")]
    private static partial void LogBuilt(ILogger logger, Guid shootingId, int built, int failed);

    [LoggerMessage(Level = LogLevel.Warning, Message = "ffmpeg could not build the Resolve proxy of {Source}; it is tried again when the shoot is queued next.")]
    private static partial void LogProxyFailed(ILogger logger, string source);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The Resolve proxies of video shoot {ShootingId} could not be built.")]
    private static partial void LogBuildError(ILogger logger, Guid shootingId, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "A pass of the Resolve proxy queue failed; the next tick tries again.")]
    private static partial void LogPassFailed(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The Resolve proxy queue of the last run could not be read; those shoots get their proxies when opened in Resolve.")]
    private static partial void LogNotResumed(ILogger logger, Exception exception);
}

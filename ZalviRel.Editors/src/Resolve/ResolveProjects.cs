using ZalviRel.Core.Configuration;
using ZalviRel.Core.Editing;
using ZalviRel.Core.Editing.Resolve;
using ZalviRel.Core.Enums;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Editors.Resolve;

/// <summary>
/// Makes the Resolve project of video shoots that still lack one. The shoots are kept in a queue
/// that is persisted in the settings, so it survives a restart of the service; every pass, while
/// Resolve runs, asks Resolve to open each queued shoot in turn
/// (<see cref="IDaVinciResolveEditingService.OpenAsync"/>).
/// </summary>
public sealed partial class ResolveProjects(IServiceScopeFactory scopes, TimeProvider time, ILogger<ResolveProjects> logger, Func<bool> isResolveRunning) : IResolveProjects, IDisposable
{
    /// <summary>
    /// Three BridgeError answers in a row drop the shoot from the queue; any other outcome in
    /// between clears the count.
    /// </summary>
    internal const int BridgeErrorsBeforeGivingUp = 3;

    /// <summary>
    /// Guards _queue, _requeued and _current, which EnsureInTurnAsync touches from other threads
    /// while a pass runs.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Saves run one at a time, so a save holding an older snapshot of the queue cannot finish
    /// after a newer one.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Guid> _queue = [];

    /// Queued again while a pass was handing the shoot over: kept in the queue then.
    private readonly HashSet<Guid> _requeued = [];

    /// Kept in the queue after a try: waits <see cref="RetryAfterFailure"/> before the next try.
    private readonly Dictionary<Guid, DateTimeOffset> _failedAt = new();

    /// The bridge answered with an error this many passes in a row per shoot; at
    /// <see cref="BridgeErrorsBeforeGivingUp"/> it leaves the queue and gets its project when
    /// opened.
    private readonly Dictionary<Guid, int> _bridgeErrors = new();

    /// <summary>
    /// The shoot a pass is handing over right now; null between hand-overs.
    /// </summary>
    private Guid? _current;
    /// <summary>
    /// Set only by a pass; until it passes, every pass returns at once.
    /// </summary>
    private DateTimeOffset _pausedUntil;

    private int _disposed;

    /// Queues a video shoot for its Resolve project; the next passes make it while Resolve runs.
    public async Task EnsureInTurnAsync(Guid shootingId, CancellationToken cancellationToken = default)
    {
        // The lookup gets its own scope, which is disposed before the lock is taken; only video
        // shoots are queued, and a missing shoot is ignored.
        using (var scope = scopes.CreateScope())
        {
            var shooting = await scope.ServiceProvider.GetRequiredService<IShootingRepository>().GetByIdAsync(shootingId, cancellationToken);
            if (shooting is not { Kind: ShootingKind.Video })
            {
                return;
            }
        }

        bool changed;
        using (_lock.EnterScope())
        {
            // A shoot is never queued twice, so a repeated request saves nothing.
            if (_queue.Contains(shootingId))
            {
                // Already in turn; if the pass on it is handing it over at this very moment, it
                // may stop there right now — so the next pass looks again.
                if (_current == shootingId)
                {
                    _requeued.Add(shootingId);
                }

                return;
            }

            _queue.Add(shootingId);
            changed = true;
        }

        if (changed)
        {
            await SaveAsync(cancellationToken);
        }
    }

    /// Starts the passes.
    public void Start() => RunAsync(_stop.Token);

    /// <summary>
    /// Runs before Start so the queue saved by the last run is back in place; a stored list like
    /// "id1, ,id2,id1" gives two shoots, and unreadable entries are dropped.
    /// </summary>
    internal async Task ResumeAsync()
    {
        try
        {
            using var scope = scopes.CreateScope();
            var text = await scope.ServiceProvider.GetRequiredService<ISettingsRepository>().GetValueAsync("ResolveProjectsQueue") ?? string.Empty;
            var resumed = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(entry => Guid.TryParse(entry, out var id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty)
                .Distinct().ToList();
            if (resumed.Count == 0)
            {
                return;
            }

            using (_lock.EnterScope())
            {
                // Ahead of what was queued meanwhile.
                _queue.InsertRange(0, [.. resumed.Where(id => !_queue.Contains(id))]);
            }

            LogResumed(logger, resumed.Count);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            LogNotResumed(logger, exception);
        }
    }

    /// One pass: while Resolve runs and the passes are not paused, every queued shoot is handed
    /// over in turn.
    internal async Task PassAsync(CancellationToken cancellationToken)
    {
        // Paused or without Resolve, the pass does nothing, so shoots stay queued and keep their
        // failure times.
        if (time.GetUtcNow() < _pausedUntil || !isResolveRunning())
        {
            return;
        }

        List<Guid> queued;
        using (_lock.EnterScope())
        {
            // The pass works on a copy, so EnsureInTurnAsync can add to _queue without breaking
            // the loop; shoots added meanwhile wait for the next pass.
            queued = [.. _queue];
        }

        foreach (var shootingId in queued)
        {
            // A shoot that failed less than RetryAfterFailure ago is skipped without a try, but
            // the rest of the queue goes on.
            if (_failedAt.TryGetValue(shootingId, out var failed) && time.GetUtcNow() - failed < RetryAfterFailure)
            {
                continue;
            }

            Turn turn;
            bool removed;
            using (_lock.EnterScope())
            {
                _current = shootingId;
                _requeued.Remove(shootingId);
            }

            try
            {
                turn = await HandOverAsync(shootingId, cancellationToken);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                // The shoot stays queued and is tried again later.
                LogHandOverError(logger, shootingId, exception);
                turn = Turn.Keep;
            }

            using (_lock.EnterScope())
            {
                _current = null;
                // A Done shoot stays queued if it was queued again during the hand-over, and the
                // next pass tries it once more. The save below runs only when something really
                // left the queue.
                removed = turn is Turn.Done && !_requeued.Remove(shootingId) && _queue.Remove(shootingId);
            }

            if (turn is Turn.Stop)
            {
                return;
            }

            if (turn is Turn.Pause)
            {
                // Pausing also skips the later shoots; _failedAt is left as it is.
                _pausedUntil = time.GetUtcNow() + RetryAfterFailure;
                return;
            }

            if (turn is Turn.Keep)
            {
                _failedAt[shootingId] = time.GetUtcNow();
                continue;
            }

            // Done clears both the retry wait and the error count, so an old failure does not
            // carry over to a new request.
            _failedAt.Remove(shootingId);
            _bridgeErrors.Remove(shootingId);
            if (removed)
            {
                await SaveAsync(cancellationToken);
            }
        }
    }

    public void Dispose()
    {
        // Only the first call disposes; the tick loop ends through the cancelled token.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _stop.Cancel();
        _saveGate.Dispose();
        _stop.Dispose();
    }

    /// <summary>
    /// Hands one queued shoot over: asks Resolve for its project. A shoot whose editing lock is
    /// held by another device and has not expired (<see cref="EditingLockDefaults"/>) leaves the
    /// queue without a try.
    /// </summary>
    private async Task<Turn> HandOverAsync(Guid shootingId, CancellationToken cancellationToken)
    {
        // Its own scope: after a pause of several seconds the shooting context may be older.
        using var scope = scopes.CreateScope();
        var services = scope.ServiceProvider;

        var shooting = await services.GetRequiredService<IShootingRepository>().GetByIdAsync(shootingId, cancellationToken);
        // A shoot that is gone or no longer a video shoot leaves the queue.
        if (shooting is not { Kind: ShootingKind.Video })
        {
            return Turn.Done;
        }

        // A lock held by this machine or an expired lock does not block; only a live lock held
        // elsewhere removes the shoot.
        if (shooting.EditingLockHostId is { } hostId && !HostIdentity.IsThisMachine(hostId))
        {
            if (!EditingLockDefaults.IsExpired(shooting, time.GetUtcNow().UtcDateTime))
            {
                LogLockedElsewhere(logger, shootingId);
                return Turn.Done;
            }
        }

        var result = await services.GetRequiredService<IDaVinciResolveEditingService>().OpenAsync(shootingId, false, cancellationToken);
        switch (result.Status)
        {
            case DaVinciResolveOpenStatus.Opened:
                LogProjectMade(logger, shootingId, result.ProjectName, result.ImportedClipCount);
                return Turn.Done;

            case DaVinciResolveOpenStatus.NoAssets:
                return Turn.Done;

            case DaVinciResolveOpenStatus.BridgeError:
            {
                // Gone for good (mount), most of the time: three tries in turns, then the shoot
                // leaves the queue and its project gets made when somebody opens it.
                var errors = _bridgeErrors.GetValueOrDefault(shootingId) + 1;
                if (errors >= BridgeErrorsBeforeGivingUp)
                {
                    LogGaveUp(logger, shootingId, errors, result.ErrorDetail);
                    return Turn.Done;
                }

                _bridgeErrors[shootingId] = errors;
                LogBridgeError(logger, shootingId, result.ErrorDetail);
                return Turn.Keep;
            }

            case DaVinciResolveOpenStatus.ProjectFileUnavailable:
                // The cloud storage could not be asked for the project file: the shoot keeps its
                // place and the pass tries again.
                LogProjectFileUnavailable(logger, shootingId);
                return Turn.Keep;

            case DaVinciResolveOpenStatus.ScriptingUnavailable:
                LogWaiting(logger, shootingId, result.Status);
                return Turn.Pause;

            case DaVinciResolveOpenStatus.NotRunning:
                // Resolve still runs but was not found: wait RetryAfterFailure. Once it is gone,
                // Stop waits only for the next tick.
                if (isResolveRunning())
                {
                    LogWaiting(logger, shootingId, result.Status);
                    return Turn.Pause;
                }

                break;
        }

        // Resolve went away between the pass and now, or answered otherwise.
        LogWaiting(logger, shootingId, result.Status);
        return Turn.Stop;
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(Tick, time);

        // The first pass comes one Tick after Start, and later passes one Tick apart. Cancelling
        // ends the loop by throwing out of WaitForNextTickAsync.
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            try
            {
                await PassAsync(cancellationToken);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                LogPassFailed(logger, exception);
            }
        }
    }

    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        await _saveGate.WaitAsync(cancellationToken);
        try
        {
            string text;
            using (_lock.EnterScope())
            {
                // The snapshot is taken inside the save gate, so the last save to finish always
                // writes the latest queue; an empty queue saves an empty string.
                text = string.Join(',', _queue);
            }

            using var scope = scopes.CreateScope();
            await scope.ServiceProvider.GetRequiredService<ISettingsRepository>().SetValueAsync("ResolveProjectsQueue", text, cancellationToken);
        }
        finally
        {
            _saveGate.Release();
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Resolve made the project {ProjectName} for video shoot {ShootingId} ({ClipCount} clips imported).")]
    private static partial void LogProjectMade(ILogger logger, Guid shootingId, string projectName, int clipCount);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Video shoot {ShootingId} waits for its Resolve project: {Status}.")]
    private static partial void LogWaiting(ILogger logger, Guid shootingId, DaVinciResolveOpenStatus status);

    [LoggerMessage(Level = LogLevel.Information, Message = "Video shoot {ShootingId} left the Resolve project queue: another device holds its editing lock.")]
    private static partial void LogLockedElsewhere(ILogger logger, Guid shootingId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Resolve could not make the project of video shoot {ShootingId}: {Error}. It is tried again later.")]
    private static partial void LogBridgeError(ILogger logger, Guid shootingId, string? error);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Resolve failed on video shoot {ShootingId} {Failures} times ({Error}); it left the Resolve project queue and gets its project when opened.")]
    private static partial void LogGaveUp(ILogger logger, Guid shootingId, int failures, string? error);

    [LoggerMessage(Level = LogLevel.Information, Message = "Video shoot {ShootingId} waits for its Resolve project: the cloud storage could not be asked for its project file. It is tried again later.")]
    private static partial void LogProjectFileUnavailable(ILogger logger, Guid shootingId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Video shoot {ShootingId} could not be handed to Resolve; it is tried again later.")]
    private static partial void LogHandOverError(ILogger logger, Guid shootingId, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "A pass of the Resolve project queue failed; the next tick tries again.")]
    private static partial void LogPassFailed(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "Picked up {Count} video shoots still waiting for their Resolve project.")]
    private static partial void LogResumed(ILogger logger, int count);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The Resolve project queue of the last run could not be read; those shoots get their project when opened.")]
    private static partial void LogNotResumed(ILogger logger, Exception exception);

    /// <summary>
    /// Example: when Resolve is disabled, the pass pauses for 15 minutes, which skips the next 14
    /// or so ticks.
    /// </summary>
    internal static readonly TimeSpan Tick = TimeSpan.FromMinutes(1);

    /// How long a shoot waits after a try that kept it queued, and how long the passes pause
    /// when Resolve cannot take the shoot yet.
    internal static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(15);

    /// <summary>
    /// What a hand-over tells the pass to do with the shoot and the rest of the queue.
    /// </summary>
    private enum Turn
    {
        /// The shoot is done: it leaves the queue (if queued).
        Done,

        /// The shoot stays in the queue, the pass goes on.
        Keep,

        /// The rest of the queue waits for another pass.
        Stop,

        /// The rest of the queue waits until <see cref="RetryAfterFailure"/> has passed.
        Pause,
    }
}

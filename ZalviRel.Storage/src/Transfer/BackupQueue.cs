using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.Channels;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using ZalviRel.Core.Configuration;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Core.Storage.Transfer;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Storage;
using ZalviRel.Interfaces.Storage.Backup;
using ZalviRel.Interfaces.Work;

namespace ZalviRel.Storage.Transfer;

/// <summary>Pushes shootings to the backup target.</summary>
/// <remarks>
/// Lives as long as the process and runs in parallel to it. Every catch-up pass and every copy
/// opens a scope of its own.
/// </remarks>
public sealed partial class BackupQueue : IBackupQueue, IDisposable
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<BackupQueue> _logger;

    /// <summary>Finished automatic work first.</summary>
    private readonly Channel<Guid> _work = Channel.CreateUnbounded<Guid>();

    /// <summary>Pending comparisons use spare time.</summary>
    private readonly Channel<Guid> _maintenance = Channel.CreateUnbounded<Guid>();
    private readonly Task _worker, _sweep;

    /// <summary>New copies can stop between uploads.</summary>
    private TaskCompletionSource? _paused;

    /// <summary>The one visible pass over queued comparisons.</summary>
    private IBackgroundActivity? _passActivity;
    private Guid _passJob;
    private long _passDone, _passTotal;

    /// <summary>Aborts the pass already running when pausing.</summary>
    private CancellationTokenSource? _running;
    /// <summary>
    /// Holds each id that is queued in either channel, so one shooting is never queued twice across
    /// both channels.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _waiting = new();
    private readonly CancellationTokenSource _shutdown = new();

    /// <summary>Failed catch-up passes in a row before the unreachable target is logged as a warning.</summary>
    private const int RefusedPassesBeforeWarning = 4;
    /// <summary>Shootings with missing files wait for the next full scan instead of every pass.</summary>
    private readonly ConcurrentDictionary<Guid, byte> _incomplete = new();
    /// <summary>
    /// Guards the pass fields, since the sweep and the worker update them from different threads.
    /// </summary>
    private readonly Lock _passGate = new();

    /// <summary>Starts the worker and the catch-up sweep.</summary>
    public BackupQueue(IServiceScopeFactory scopes, ILogger<BackupQueue> logger)
    {
        _scopes = scopes;
        _logger = logger;
        _worker = Task.Run(ProcessAsync);
        _sweep = Task.Run(SweepLoopAsync);
    }

    /// <inheritdoc />
    public void Enqueue(Guid shootingId)
    {
        // TryAdd first: a new upload is enough even when the sweep already queued the shooting, and
        // queuing it twice would only repeat the same comparison.
        if (_waiting.TryAdd(shootingId, 0))
        {
            _work.Writer.TryWrite(shootingId);
        }
    }

    private bool EnqueueMaintenance(Guid shootingId)
    {
        if (!_waiting.TryAdd(shootingId, 0))
        {
            return false;
        }
        _maintenance.Writer.TryWrite(shootingId);
        return true;
    }

    /// <summary>Opens or enlarges the one visible pass.</summary>
    private void StartPass(IBackgroundActivity? activity, int queued)
    {
        // No activity or nothing to compare opens no card; with zero queued a pass would never
        // receive an AdvancePass to close it.
        if (activity is null || queued == 0)
        {
            return;
        }
        using (_passGate.EnterScope())
        {
            if (_passActivity is null)
            {
                _passActivity = activity;
                _passJob = activity.Start(BackgroundJobKind.BackupCheck, string.Empty);
                _passDone = 0;
                _passTotal = 0;
            }

            // A later sweep adds to the running total instead of opening a second card, so done
            // and total stay on one meter.
            _passTotal += queued;
            _passActivity.Report(_passJob, _passDone, _passTotal, null);
        }
    }

    /// <summary>Advances, completes, or cleanly closes the pass.</summary>
    private void AdvancePass(bool finish = false)
    {
        using (_passGate.EnterScope())
        {
            if (_passActivity is null)
            {
                return;
            }
            // Counts one finished item; the pass closes when done reaches total or when finish is
            // forced, e.g. 3 queued gives reports at 1 and 2 and closes on the third.
            if (!finish && ++_passDone < _passTotal)
            {
                _passActivity.Report(_passJob, _passDone, _passTotal, null);
                return;
            }
            // The last item or the worker's exit closes the pass.
            _passActivity.Finish(_passJob);
            _passActivity = null;
        }
    }

    /// <inheritdoc />
    public bool IsPaused => Volatile.Read(in _paused) is not null;

    /// <inheritdoc />
    public void SetPaused(bool paused)
    {
        if (!paused)
        {
            // The gate is removed before it is completed, so a worker that wakes sees null and
            // does not wait again.
            Interlocked.Exchange(ref _paused, null)?.TrySetResult();
            return;
        }

        // A single gate is enough: the worker drains it one upload at a time, so there is never
        // more than one copy in flight to wait behind.
        Interlocked.CompareExchange(
            ref _paused,
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously),
            null);

        // Also abort the copy that is already running, otherwise "pause" would take effect only
        // after the current shooting finished — minutes of video — which makes the toggle useless.
        try
        {
            Volatile.Read(in _running)?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The pass that was running finished while this request arrived; nothing to abort.
        }
    }

    private async Task WaitWhilePausedAsync(CancellationToken cancellationToken)
    {
        // Loops because resuming swaps the gate to null and a new pause may install a fresh gate
        // before this wakes.
        while (Volatile.Read(in _paused) is { } gate)
        {
            await gate.Task.WaitAsync(cancellationToken);
        }
    }

    /// <summary>Lists persisted incomplete work once shortly after startup, then periodically.</summary>
    /// <remarks>Network failures skip the pass; process shutdown propagates as cancellation.</remarks>
    private async Task SweepLoopAsync()
    {
        var cancellationToken = _shutdown.Token;
        var refused = 0;
        try
        {
            while (true)
            {
                if (await SweepAsync(cancellationToken))
                {
                    refused = 0;
                }
                else if (++refused == RefusedPassesBeforeWarning)
                {
                    LogSweepUnreachable(refused);
                }

                // The short retry interval applies only to the first failures before the warning;
                // after the warning, and after successes, the normal interval returns, so a long
                // outage is polled slowly.
                await Task.Delay(refused > 0 && refused < RefusedPassesBeforeWarning
                    ? RemoteStorageDefaults.CatchUpRetryInterval
                    : RemoteStorageDefaults.CatchUpInterval, cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Process shutdown ended the delay.
        }
    }

    /// <summary>One catch-up pass; false when the network or server was unavailable.</summary>
    private async Task<bool> SweepAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var scope = _scopes.CreateScope();

            // The S3 bucket is the switch: with it unset, producers enqueue into a worker that
            // skips the shooting, so asking before queueing keeps the log quiet for configless setups.
            if (!(await scope.ServiceProvider.GetRequiredService<IRemoteStorage>()
                .GetSettingsAsync(cancellationToken)).IsConfigured)
            {
                return false;
            }

            // Switched-off auto-backup backs up nothing behind the user's back.
            var settings = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
            if (!RemoteStorageDefaults.IsAutoBackupEnabled(
                await settings.GetValueAsync("AutoBackup", cancellationToken)))
            {
                return false;
            }

            // Shootings with missing files are left out until the next full scan, which also
            // clears that set and re-checks the incomplete ones.
            var now = DateTime.UtcNow;
            var lastFullScan = await settings.GetValueAsync("LastFullBackupCatchUp", cancellationToken);
            // A missing or unparsable timestamp counts as overdue, so the first run after install
            // does a full scan.
            var includeComplete = !DateTime.TryParse(
                lastFullScan,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var previousFullScan)
                || now - previousFullScan >= RemoteStorageDefaults.FullCatchUpInterval;

            if (includeComplete)
            {
                // Cleared before querying so the incomplete shootings are eligible again in this
                // full scan.
                _incomplete.Clear();
            }

            var states = await scope.ServiceProvider.GetRequiredService<IShootingRepository>()
                .QueryBackupStatesAsync(presentOnHostId: HostIdentity.Id, cancellationToken: cancellationToken);
            var backupNeeded = states
                .Where(pair => pair.Value is ShootingBackupState.NeverBackedUp or ShootingBackupState.Pending)
                .Select(pair => pair.Key)
                .Where(shootingId => !_incomplete.ContainsKey(shootingId))
                .ToList();
            var retryIncomplete = includeComplete
                ? states.Where(pair => pair.Value == ShootingBackupState.BackedUp).Select(pair => pair.Key).ToList()
                : new List<Guid>();

            if (backupNeeded.Count > 0)
            {
                LogSweepQueued(backupNeeded.Count);
            }
            foreach (var shootingId in backupNeeded)
            {
                Enqueue(shootingId);
            }
            StartPass(scope.ServiceProvider.GetService<IBackgroundActivity>(), retryIncomplete.Count);
            // Never backed up and pending shootings are queued above. Only exact comparison is metered and cancellable.
            foreach (var shootingId in retryIncomplete)
            {
                // An id already waiting (for example queued as work) never reaches the maintenance
                // channel, so it is counted done here to keep done and total in step.
                if (!EnqueueMaintenance(shootingId))
                {
                    AdvancePass();
                }
            }
            // The timestamp is stored only after queueing succeeded; a failed pass leaves the full
            // scan due for the next attempt.
            if (includeComplete)
            {
                await settings.SetValueAsync(
                    "LastFullBackupCatchUp",
                    now.ToString("O", CultureInfo.InvariantCulture),
                    cancellationToken);
            }
            return true;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Any reachability failure (HttpRequestException, WebException, TimeoutException,
            // SocketException...) just means "try again later".
            LogSweepFailed(exception);
            return false;
        }
    }

    private async Task ProcessAsync()
    {
        try
        {
            while (await WaitForWorkAsync(_shutdown.Token))
            {
                await WaitWhilePausedAsync(_shutdown.Token);

                var maintenance = false;
                // The priority channel is always drained before maintenance is touched, whichever
                // waiter woke the loop; continue covers a wake-up whose item was already taken.
                if (!_work.Reader.TryRead(out var shootingId))
                {
                    if (!_maintenance.Reader.TryRead(out shootingId))
                    {
                        continue;
                    }
                    maintenance = true;
                }

                // Removing the id before the copy lets a producer queue it again while it uploads,
                // so changes made during the copy get their own later run instead of being dropped
                // as a duplicate.
                _waiting.TryRemove(shootingId, out _);
                using var push = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
                // Published only after the linked source exists, so SetPaused can cancel this
                // copy; cleared again in the finally block once the copy ends, and the using
                // disposes it, which is why SetPaused tolerates ObjectDisposedException.
                Interlocked.Exchange(ref _running, push);

                // Pause requested after the WaitToReadAsync above. There is no Cancel() to lose:
                // that call only runs once the gate exists, and the gate never closes before the
                // loop has re-read it.
                if (Volatile.Read(in _paused) is not null)
                {
                    push.Cancel();
                }

                try
                {
                    await BackupOneAsync(shootingId, push.Token);
                }
                catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
                {
                    return;
                }
                catch (OperationCanceledException) when (push.IsCancellationRequested)
                {
                    // One pass was aborted; the next copy must be free to start, and this
                    // shooting has to come back around so it is not forgotten.
                }
                catch (Exception exception)
                {
                    LogBackupFailed(shootingId, exception);
                }
                finally
                {
                    Volatile.Write(ref _running, null);
                }

                // A cancelled copy goes back in line unless shutdown caused it; work returns to
                // the priority channel, while maintenance items re-enter their own channel and
                // count against the pass, so a maintenance item already waiting elsewhere still
                // advances the meter here.
                if (push.IsCancellationRequested && !_shutdown.IsCancellationRequested)
                {
                    if (maintenance)
                    {
                        if (!EnqueueMaintenance(shootingId))
                        {
                            AdvancePass();
                        }
                    }
                    else
                    {
                        Enqueue(shootingId);
                    }
                }
                else if (maintenance)
                {
                    AdvancePass();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Still nothing to lose: the queue only lives as long as the process.
        }
        finally
        {
            // The worker's exit closes any open pass so the card never stays stuck part-way.
            AdvancePass(finish: true);
        }
    }

    /// <summary>Automatic changes are chosen before spare maintenance.</summary>
    private async Task<bool> WaitForWorkAsync(CancellationToken cancellationToken)
    {
        var primaryWaiter = _work.Reader.WaitToReadAsync(cancellationToken).AsTask();
        var maintenanceWaiter = _maintenance.Reader.WaitToReadAsync(cancellationToken).AsTask();
        // The outer await yields the first waiter, the inner one its result; false means that
        // channel was completed, which ends the worker even if the other channel still holds
        // items.
        return await await Task.WhenAny(primaryWaiter, maintenanceWaiter);
    }

    /// <summary>Copies one shooting, one file at a time.</summary>
    private async Task BackupOneAsync(Guid shootingId, CancellationToken cancellationToken)
    {
        // One scope per shooting so its services do not outlive the copy that the producer asked for.
        using var scope = _scopes.CreateScope();

        // The background activity is optional: without it the copy runs without a visible card.
        var activity = scope.ServiceProvider.GetService<IBackgroundActivity>();
        // Guid.Empty stands for no job when no activity exists; every later use goes through
        // activity?, so it is never reported.
        var job = activity is null
            ? Guid.Empty
            : activity.Start(BackgroundJobKind.Backup,
                await TitleOrEmptyAsync(scope, shootingId, cancellationToken));

        bool configured;
        try
        {
            configured = (await scope.ServiceProvider.GetRequiredService<IRemoteStorage>()
                .GetSettingsAsync(cancellationToken)).IsConfigured;
        }
        catch (Exception exception)
        {
            activity?.Finish(job, exception is OperationCanceledException ? null : "backup.failed");
            throw;
        }
        if (!configured)
        {
            LogBackupSkipped(shootingId);
            activity?.Finish(job, "backup.no_target");
            return;
        }

        ShootingTransferResult result;
        try
        {
            // Progress goes to the same activity the camera cards use, so the card stays
            // visible from the first file: nothing shows up for seconds and then looks stalled.
            result = await scope.ServiceProvider.GetRequiredService<IShootingTransferService>().PushAsync(
                shootingId, new JobProgress(activity, job), cancellationToken);
        }
        catch (Exception exception)
        {
            // Cancellation closes the card without an error code, since the shooting is queued
            // again.
            activity?.Finish(job, exception is OperationCanceledException ? null : "backup.failed");
            throw;
        }

        if (result.Cancelled || result.Failed.Count > 0)
        {
            // Only a finished run that reported missing files parks the shooting; cancelled or
            // plain failures retry on the next pass.
            if (!result.Cancelled && result.FilesAreMissing)
            {
                // Retrying on every pass would not bring missing files back; the shooting waits
                // for the next full scan.
                _incomplete[shootingId] = 0;
            }
            LogBackupIncomplete(shootingId, result.Failed.Count, result.Cancelled);
            activity?.Finish(job, result.Cancelled ? null : "backup.incomplete");
            return;
        }

        // A full success removes a parked shooting so later passes treat it normally.
        _incomplete.TryRemove(shootingId, out _);
        LogBackupCompleted(shootingId, result.Transferred, result.Skipped);
        if (result.Transferred > 0)
        {
            // Only when something actually moved: shootings backed up before show no card at
            // all, which is what lets automatic uploads stay entirely in the background.
            activity?.FinishCompleted(job);
        }
        else
        {
            activity?.Finish(job);
        }
    }

    private static async Task<string> TitleOrEmptyAsync(
        IServiceScope scope, Guid shootingId, CancellationToken cancellationToken)
    {
        try
        {
            var shootings = scope.ServiceProvider.GetService<IShootingRepository>();
            // The title is cosmetic: a missing repository or a lookup error yields an empty title
            // rather than failing the copy, while cancellation still propagates.
            return shootings is null
                ? string.Empty
                : (await shootings.GetByIdAsync(shootingId, cancellationToken))?.Title ?? string.Empty;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return string.Empty;
        }
    }

    /// <summary>Cancels and waits for queued work.</summary>
    public void Dispose()
    {
        // Completing the writers before cancelling makes WaitToReadAsync return false, so the
        // worker ends even if it is between waits.
        _work.Writer.TryComplete();
        _maintenance.Writer.TryComplete();
        _shutdown.Cancel();
        try
        {
            // Waits at most five seconds; a copy still running after that is abandoned when the
            // process exits.
            Task.WaitAll([_worker, _sweep], TimeSpan.FromSeconds(5));
        }
        catch (Exception exception) when (exception is AggregateException or OperationCanceledException)
        {
            // Nothing to recover at shutdown; the catch-up sweep retries from the persisted state.
        }
        // Disposed after the wait, so the tasks that may still run past the timeout only read an
        // already-cancelled token.
        _shutdown.Dispose();
    }

    [LoggerMessage(Level = LogLevel.Error,
        Message = "Background backup of shooting {ShootingId} failed.")]
    private partial void LogBackupFailed(Guid shootingId, Exception exception);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Skipping backup of shooting {ShootingId}: no S3 bucket is configured.")]
    private partial void LogBackupSkipped(Guid shootingId);

    /// <summary>Warning because a successful upload must not look like a safe backup.</summary>
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Backup of shooting {ShootingId} incomplete: {FailedCount} failed file(s), cancelled: {Cancelled}.")]
    private partial void LogBackupIncomplete(Guid shootingId, int failedCount, bool cancelled);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Backed up shooting {ShootingId}: {Transferred} uploaded, {Skipped} already present.")]
    private partial void LogBackupCompleted(Guid shootingId, int transferred, int skipped);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "{Count} shooting(s) are not fully backed up; queued them.")]
    private partial void LogSweepQueued(int count);

    [LoggerMessage(Level = LogLevel.Debug,
        Message = "Could not check which shootings still need a backup.")]
    private partial void LogSweepFailed(Exception exception);

    /// <summary>The target stayed out of reach across repeated short checks.</summary>
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "The backup catch-up has not reached the catalog in {Passes} attempts.")]
    private partial void LogSweepUnreachable(int passes);

    private sealed class JobProgress : IProgress<ShootingTransferProgress>
    {
        private readonly IBackgroundActivity? _activity;
        private readonly Guid _jobId;

        public JobProgress(IBackgroundActivity? activity, Guid jobId)
        {
            _activity = activity;
            _jobId = jobId;
        }

        /// <summary>
        /// Called by the transfer service for each progress step; with no activity this does
        /// nothing.
        /// </summary>
        public void Report(ShootingTransferProgress value) =>
            _activity?.Report(_jobId, value.ProcessedFiles, value.TotalFiles, value.CurrentFileName,
                new TransferBytes(value.ProcessedBytes, value.TotalBytes, value.Direction));
    }
}

using ZalviRel.Core.Editing.Lightroom;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Storage.LightroomCatalog;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Storage;
using ZalviRel.Interfaces.Storage.Backup;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
// Keeps a Lightroom project catalog safe in the cloud, while this device holds it.
//
// The catalog is what holds the ratings, the keywords, the collections and the edits a
// photographer makes in Lightroom, and it is the file whose loss costs most. So every minute
// this service goes over the shootings it watches — those this device holds the editing lock
// of and those open in Lightroom — and, when a catalog has changed, uploads a consistent copy
// of it to the cloud storage; an open catalog goes up at most every fifteen minutes.
//
// What it leaves behind in the shooting folder is the record of what it last sent to the
// cloud storage, so that a device coming to the shooting knows a copy exists.
namespace ZalviRel.Editors.Lightroom.Catalogs;
public sealed partial class LightroomCatalogBackup(
    LightroomSync sync,
    IServiceScopeFactory scopes,
    TimeProvider time,
    Guid hostId,
    ILogger<LightroomCatalogBackup> logger) : IDisposable
{
    // The interval between passes.
    public static readonly TimeSpan Tick = TimeSpan.FromMinutes(1);
    // The interval between uploads of an open catalog.
    public static readonly TimeSpan OpenInterval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// One pass or forced backup at a time: the dictionaries below are shared and not thread-safe,
    /// so every entry point takes this gate first.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// The shootings watched; a shooting leaves only when a pass finds it gone, skipped or locked
    /// elsewhere.
    /// </summary>
    private readonly HashSet<Guid> _seen = [];
    /// <summary>
    /// When each open catalog last went up; only an open one is recorded, so a closed catalog never
    /// waits out the interval.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> _lastOpenBackup = [];
    /// <summary>
    /// When a shooting's last backup failed; a pass leaves it alone until OpenInterval has gone by
    /// since then.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> _failedAt = [];
    /// <summary>
    /// Read by IsOpen; nothing in this class fills it, so IsOpen is false for any shooting not
    /// entered here.
    /// </summary>
    private readonly Dictionary<Guid, string> _folders = [];
    /// <summary>
    /// Set only after seeding succeeds, so a failed seeding is tried again on the next tick.
    /// </summary>
    private bool _seeded;
    // Starts the background pass. Called once, at application start-up.
    public void Start() => RunAsync(_stop.Token);
    // Sends the catalog without waiting out the interval of an open one.
    public async Task<LightroomCatalogBackupOutcome> BackUpNowAsync(Guid shootingId, CancellationToken cancellationToken)
    {
        // Waits out a pass in progress, so a forced backup never runs beside one.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await BackUpAsync(shootingId, force: true, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }
    // One pass over the watched catalogs, to which the ones open in Lightroom are added.
    internal async Task PassAsync(IReadOnlyCollection<Guid> openInLightroom, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            _seen.UnionWith(openInLightroom);
            // Iterates a copy: the loop removes from _seen as it goes.
            foreach (var shootingId in _seen.ToList())
            {
                // Taken per shooting, since one upload can take minutes and the failure time must
                // mark when this one ran.
                var now = time.GetUtcNow();
                // Backs off a failed shooting for fifteen minutes, e.g. failed at 10:00, it is
                // tried again on the first pass at or after 10:15.
                if (_failedAt.TryGetValue(shootingId, out var failed) && now - failed < OpenInterval)
                {
                    continue;
                }
                LightroomCatalogBackupOutcome outcome;
                try
                {
                    outcome = await BackUpAsync(shootingId, force: false, cancellationToken);
                }
                catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // One shooting's backup must never stop the others.
                    LogBackupError(logger, shootingId, exception);
                    outcome = LightroomCatalogBackupOutcome.Failed;
                }
                if (outcome == LightroomCatalogBackupOutcome.Failed)
                {
                    // Conflict also lands here, so a conflict is retried only after the
                    // interval.
                    _failedAt[shootingId] = now;
                }
                else
                {
                    _failedAt.Remove(shootingId);
                }
                // No longer watched: open in neither Lightroom nor the lock.
                var gone = outcome != LightroomCatalogBackupOutcome.Failed
                    && !openInLightroom.Contains(shootingId) && !IsOpen(shootingId)
                    || outcome is LightroomCatalogBackupOutcome.Skipped
                        or LightroomCatalogBackupOutcome.LockedElsewhere;
                if (gone)
                {
                    _seen.Remove(shootingId);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }
    // Adds the shootings this device holds the editing lock of to the watched ones, so that
    // their catalogs go up without waiting for Lightroom to open them.
    internal async Task SeedWithOwnLocksAsync(CancellationToken cancellationToken)
    {
        using var scope = scopes.CreateScope();
        var own = (await scope.ServiceProvider.GetRequiredService<IShootingRepository>()
            .GetAllAsync(cancellationToken))
            .Where(shooting => shooting.EditingLockHostId == hostId)
            .Select(shooting => shooting.Id)
            .ToList();
        await _gate.WaitAsync(cancellationToken);
        try
        {
            _seen.UnionWith(own);
        }
        finally
        {
            _gate.Release();
        }
    }
    public void Dispose()
    {
        _stop.Cancel();
        _gate.Dispose();
        _stop.Dispose();
    }
    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // Uses the injected TimeProvider so tests can advance the ticks; the first pass runs one
        // Tick after Start, not at once.
        using var timer = new PeriodicTimer(Tick, time);
        // Cancellation from Dispose ends the loop by throwing out of this await.
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            await TickAsync(cancellationToken);
        }
    }
    // Seeds on first use, then makes a pass — and never lets one fail the background task.
    internal async Task TickAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Once, on first use, before anything else: a catalog of a shooting this device
            // holds the lock of is uploaded on the first pass. A seeding that failed
            // is retried on the next tick rather than forgotten.
            if (!_seeded)
            {
                // Seeding reads the repository outside the gate and only then takes it to merge.
                await SeedWithOwnLocksAsync(cancellationToken);
                _seeded = true;
            }
            // Seeding is joined with the pass in one try, so a failing repository logs once per
            // tick and never ends RunAsync.
            await PassAsync(sync.Watched, cancellationToken);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            LogPassFailed(logger, exception);
        }
    }
    private async Task<LightroomCatalogBackupOutcome> BackUpAsync(Guid shootingId, bool force, CancellationToken cancellationToken)
    {
        using var scope = scopes.CreateScope();
        var services = scope.ServiceProvider;
        // A missing transfer service means cloud storage is not set up; this counts as Skipped and
        // drops the shooting from the watched ones.
        if (services.GetService<ILightroomCatalogTransfer>() is not { } transfer)
        {
            return LightroomCatalogBackupOutcome.Skipped;
        }
        var settings = await services.GetRequiredService<ISettingsRepository>().GetValueAsync("AutoBackup", cancellationToken);
        if (!RemoteStorageDefaults.IsAutoBackupEnabled(settings))
        {
            return LightroomCatalogBackupOutcome.Skipped;
        }
        var shooting = await services.GetRequiredService<IShootingRepository>().GetByIdAsync(shootingId, cancellationToken);
        if (shooting is null || shooting.Kind == ShootingKind.Unsorted)
        {
            return LightroomCatalogBackupOutcome.Skipped;
        }
        // A shooting whose editing lock another device holds is that device's to back up.
        if (shooting.EditingLockOwner is not null && shooting.EditingLockHostId != hostId)
        {
            return LightroomCatalogBackupOutcome.LockedElsewhere;
        }
        // No folder, or no catalog in it: nothing to send.
        if (await FolderAsync(services, shooting, cancellationToken) is not { } folder
            || LightroomCatalogFolder.Find(folder) is not { } catalogPath)
        {
            return LightroomCatalogBackupOutcome.Skipped;
        }
        var open = LightroomCatalogFile.IsOpen(catalogPath);
        var written = LightroomCatalogSync.Read(folder);
        var changedAt = LightroomCatalogSync.ChangedAt(catalogPath);
        // No record yet counts as changed, so the first pass always sends a catalog.
        var changed = written is null || changedAt > written.LocalChangedAt;
        var now = time.GetUtcNow();
        // An open catalog goes only when changed and either forced or fifteen minutes past its
        // last upload; a closed one also goes when the last upload was of it open (Complete
        // false), so a complete copy follows once Lightroom closes it.
        if (!(open
            ? changed && (force || !_lastOpenBackup.TryGetValue(shootingId, out var previous) || now - previous >= OpenInterval)
            : changed || written?.Complete != true))
        {
            return LightroomCatalogBackupOutcome.UpToDate;
        }
        // A fresh folder per backup, so two snapshots never share files.
        var scratch = Directory.CreateTempSubdirectory("lightroom-backup-");
        try
        {
            // Taken off the thread that started us: a project catalog that has grown with
            // every edit costs real time to copy.
            var uploads = await Task.Run(
                () => LightroomCatalogSnapshot.Take(catalogPath, scratch.FullName, !open),
                cancellationToken);
            // The hash last recorded goes with the push, so the cloud can tell a copy this device
            // never saw and answer Conflict instead of overwriting it.
            var result = await transfer.PushLightroomCatalogAsync(
                shootingId,
                uploads,
                !open,
                written?.CloudHash,
                cancellationToken);
            switch (result?.Status)
            {
                case LightroomCatalogPushStatus.Pushed:
                    // The change time read before the snapshot is recorded, so an edit made during
                    // the upload still counts as changed next time.
                    LightroomCatalogSync.Write(folder, new LightroomCatalogSync(result.CatalogHash!, changedAt, !open));
                    if (open)
                    {
                        // Stamped only after a successful push; a failed one does not start the
                        // fifteen-minute wait.
                        _lastOpenBackup[shootingId] = now;
                    }
                    LogBackedUp(logger, shootingId, open);
                    return LightroomCatalogBackupOutcome.BackedUp;
                case LightroomCatalogPushStatus.NoManifest:
                    // The shooting itself has not gone up yet; it is queued so that it does.
                    services.GetService<IBackupQueue>()?.Enqueue(shootingId);
                    return LightroomCatalogBackupOutcome.NoManifest;
                case LightroomCatalogPushStatus.UpToDate:
                    // The cloud already holds this content; no record is written, so the same
                    // check may repeat.
                    return LightroomCatalogBackupOutcome.Skipped;
                case LightroomCatalogPushStatus.Conflict:
                    LogBackupConflict(logger, shootingId);
                    return LightroomCatalogBackupOutcome.Failed;
                default:
                    LogBackupFailed(logger, shootingId, result?.Failed is { Count: > 0 } failures ? failures[0].Message : null);
                    return LightroomCatalogBackupOutcome.Failed;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SqliteException
            or HttpRequestException)
        {
            LogBackupError(logger, shootingId, exception);
            return LightroomCatalogBackupOutcome.Failed;
        }
        finally
        {
            // Leaves the files anyway if Windows still holds them; the next pass replaces
            // the folder it hands out, and one that stays is worth no more than that.
            DeleteScratch(scratch);
        }
    }
    private void DeleteScratch(DirectoryInfo scratch)
    {
        try
        {
            scratch.Delete(recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogScratchNotDeleted(logger, scratch.FullName, exception);
        }
    }
    // True when the shooting's known folder has its catalog open in Lightroom.
    private bool IsOpen(Guid shootingId) => _folders.TryGetValue(shootingId, out var folder) && LightroomCatalogFolder.IsOpen(folder);
    [LoggerMessage(Level = LogLevel.Information, Message = "The Lightroom catalog of shooting {ShootingId} went up to the cloud storage (open in Lightroom: {Open}).")]
    static partial void LogBackedUp(ILogger logger, Guid shootingId, bool open);
    [LoggerMessage(Level = LogLevel.Warning, Message = "The Lightroom catalog of shooting {ShootingId} did not go up ({Reason}); it is tried again after the interval.")]
    static partial void LogBackupFailed(ILogger logger, Guid shootingId, string? reason);
    [LoggerMessage(Level = LogLevel.Warning, Message = "The Lightroom catalog of shooting {ShootingId} was not sent: the cloud storage holds one this device never saw, or another device took the editing lock meanwhile. Nothing was overwritten; opening the shooting asks which catalog counts.")]
    static partial void LogBackupConflict(ILogger logger, Guid shootingId);
    [LoggerMessage(Level = LogLevel.Warning, Message = "The Lightroom catalog of shooting {ShootingId} could not be backed up; it is tried again after the interval.")]
    static partial void LogBackupError(ILogger logger, Guid shootingId, Exception exception);
    [LoggerMessage(Level = LogLevel.Warning, Message = "A pass of the Lightroom catalog backup failed; the next tick tries again.")]
    static partial void LogPassFailed(ILogger logger, Exception exception);
    [LoggerMessage(Level = LogLevel.Warning, Message = "The scratch folder {Path} of a Lightroom catalog backup could not be deleted.")]
    static partial void LogScratchNotDeleted(ILogger logger, string path, Exception exception);
}

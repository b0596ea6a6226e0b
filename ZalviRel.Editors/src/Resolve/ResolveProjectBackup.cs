using Microsoft.Extensions.Logging;
using ZalviRel.Core.Editing.Resolve;
using ZalviRel.Core.Editing.Resolve.Marks;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Repositories;
using Microsoft.Extensions.DependencyInjection;

namespace ZalviRel.Editors.Resolve;

/// <summary>
/// The backup safety net of the video shoot post phase. It watches the video shoot locks and backs up the
/// project of every video shoot this host holds the lock of, while Resolve runs: a crash or a power loss
/// then does not lose a day of color work.
/// </summary>
public sealed partial class ResolveProjectBackup : IDisposable
{
	/// <summary>
	/// The tick only sets how often the lock and marks are looked at; Interval limits the exports.
	/// </summary>
	public static readonly TimeSpan Tick = TimeSpan.FromMinutes(1);

	/// <summary>
	/// How often the project of one video shoot may be backed up: the marks grow only at the edit pace, an
	/// export per minute would keep Resolve busy without gaining anything.
	/// </summary>
	public static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

	private readonly IServiceScopeFactory _scopes;
	private readonly TimeProvider _time;
	private readonly Guid _hostId;
	private readonly ILogger<ResolveProjectBackup> _logger;
	private readonly Func<bool> _isResolveRunning;

	private readonly Lock _lock = new();
	private readonly CancellationTokenSource _stop = new();
	private readonly HashSet<Guid> _watched = [];
	private readonly Dictionary<Guid, DateTimeOffset> _lastBackup = [];
	private readonly Dictionary<Guid, DateTimeOffset> _failedAt = [];
	private bool _seeded;

	/// <param name="isResolveRunning">Asked each tick, Resolve may have closed since.</param>
	public ResolveProjectBackup(
		IServiceScopeFactory scopes,
		TimeProvider time,
		Guid hostId,
		ILogger<ResolveProjectBackup> logger,
		Func<bool> isResolveRunning)
	{
		_scopes = scopes;
		_time = time;
		_hostId = hostId;
		_logger = logger;
		_isResolveRunning = isResolveRunning;
	}

	/// <summary>
	/// Starts watching the video shoot the host takes the lock of (video editor action): the project of it is
	/// backed up until the lock is handed over or the host leaves.
	/// </summary>
	public void Watch(Guid shootingId)
	{
		using (_lock.EnterScope())
			_watched.Add(shootingId);
	}

	/// <summary>
	/// The video shoots locked by this host go back under the watch, after an app start: the watch itself is
	/// not persistent, the host would otherwise stop backing up the video shoot it was editing last night.
	/// </summary>
	internal async Task SeedWithOwnLocksAsync(CancellationToken cancellationToken)
	{
		using IServiceScope scope = _scopes.CreateScope();
		IShootingRepository shootings = scope.ServiceProvider.GetRequiredService<IShootingRepository>();

		// Only video shoots whose lock names this host are seeded; the pass still checks the lock
		// owner before each backup.
		List<Guid> ids = (await shootings.GetAllAsync(cancellationToken))
			.Where(shooting =>
				shooting.Kind == ShootingKind.Video && shooting.EditingLockHostId == _hostId)
			.Select(shooting => shooting.Id)
			.ToList();

		using (_lock.EnterScope())
			_watched.UnionWith(ids);
	}

	public void Start()
	{
		// Fire and forget: errors inside a tick are caught by TickAsync, and cancellation ends the
		// loop through Dispose.
		_ = RunAsync(_stop.Token);
	}

	/// <summary>
	/// One tick: at the first one the own locks are under the watch again (the app start), then every pass.
	/// An error of the catalog or an export is one tick's problem, the next one takes it up again.
	/// </summary>
	internal async Task TickAsync(CancellationToken cancellationToken)
	{
		try
		{
			// Seeding runs once per instance; if it throws, _seeded stays false and the next tick
			// seeds again.
			if (!_seeded)
			{
				await SeedWithOwnLocksAsync(cancellationToken);
				// Set only after seeding succeeds, so a failed catalog read is retried rather than
				// lost.
				_seeded = true;
			}

			await PassAsync(cancellationToken);
		}
		catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
		{
			LogPassFailed(_logger, exception);
		}
	}

	/// <summary>
	/// One pass: with Resolve running every watched video shoot's project is backed up, at most once per
	/// <see cref="Interval"/>. With Resolve closed the pass does nothing.
	/// </summary>
	internal async Task PassAsync(CancellationToken cancellationToken)
	{
		if (!_isResolveRunning())
			return;

		List<Guid> watched;
		// The pass works on a copy, so Watch may add shoots meanwhile; a shoot added now waits for
		// the next pass.
		using (_lock.EnterScope())
			watched = [.. _watched];

		foreach (Guid shootingId in watched)
		{
			bool kept;

			try
			{
				kept = await BackUpAsync(shootingId, _time.GetUtcNow(), cancellationToken);
			}
			catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
			{
				// The next pass takes it up again, after the same interval: no small loop around a
				// vanished database, no marks written in vain.
				LogBackupError(_logger, shootingId, exception);
				// The cooldown is stamped as for a failed export, so a thrown error also waits a
				// full Interval before the next export try.
				_failedAt[shootingId] = _time.GetUtcNow();
				// Kept true: an exception says nothing about the lock, so only the lock check in
				// BackUpAsync may drop a shoot from the watch.
				kept = true;
			}

			if (kept)
				continue;

			using (_lock.EnterScope())
				_watched.Remove(shootingId);

			// _lastBackup and _failedAt are touched outside _lock; only the loop of a pass changes
			// them, so passes must not run side by side.
			_lastBackup.Remove(shootingId);
			_failedAt.Remove(shootingId);
		}
	}

	/// <summary>
	/// Backs up one watched video shoot, if there is a reason to: the same lock of this host still stands,
	/// the marks have been synced, and the interval is over. Returns whether the video shoot stays watched:
	/// also when there is nothing to back up yet (Resolve waits on an open dialog), so the next pass takes
	/// it up. A lock taken away or handed over removes it from the watch.
	/// </summary>
	private async Task<bool> BackUpAsync(Guid shootingId, DateTimeOffset now, CancellationToken cancellationToken)
	{
		using IServiceScope scope = _scopes.CreateScope();
		IServiceProvider services = scope.ServiceProvider;

		Shooting? shooting = await services.GetRequiredService<IShootingRepository>()
			.GetByIdAsync(shootingId, cancellationToken);

		// A missing shoot, a photo shoot, a released lock or a lock now held by another host all
		// drop the shoot from the watch and clear its stamps.
		if (shooting is not { Kind: ShootingKind.Video } ||
			shooting.EditingLockOwner is null ||
			shooting.EditingLockHostId != _hostId)
			return false;

		IDaVinciResolveEditingService resolve = services.GetRequiredService<IDaVinciResolveEditingService>();
		// The marks are synced on every pass, before the interval checks, so they keep pace with
		// the tick even while the export waits out its fifteen minutes.
		await SyncMarksAsync(resolve, shootingId, cancellationToken);

		// Both stamps gate the export: with a success at 10:00 the next export comes no earlier
		// than the first pass at or after 10:15, and the same holds after a failure.
		if (WithinInterval(_failedAt, shootingId, now) || WithinInterval(_lastBackup, shootingId, now))
			return true;

		// The admin's switch is read per pass: it comes into force without a restart.
		var autoBackup = await services.GetRequiredService<ISettingsRepository>()
			.GetValueAsync("AutoBackup", cancellationToken);

		if (!RemoteStorageDefaults.IsAutoBackupEnabled(autoBackup))
			return true;

		DaVinciResolveExportResult result =
			await resolve.BackUpProjectAsync(shootingId, cancellationToken);

		switch (result.Status)
		{
			case DaVinciResolveExportStatus.Exported:
			// A project already up to date still counts as a backup and starts the interval, only
			// logged lower.
			case DaVinciResolveExportStatus.UpToDate:
				// The stamp is the pass start, not the export end, so a slow export does not push
				// the next slot back.
				_lastBackup[shootingId] = now;
				_failedAt.Remove(shootingId);
				LogBackedUp(
					_logger,
					result.Status == DaVinciResolveExportStatus.Exported ? LogLevel.Information : LogLevel.Debug,
					shootingId,
					result.Status);

				return true;

			// Resolve is not there yet: waiting for the app is no failure, no cooldown, the next pass takes it up.
			case DaVinciResolveExportStatus.NotRunning:
				return true;

			// Resolve waits on an open dialog (a pending render box): the pass is back with the next one until
			// it is handled, the cooldown does not pile up over it. The interval starts after Resolve reacts again.
			case DaVinciResolveExportStatus.Busy:
				LogWaiting(_logger, shootingId, result.Status);
				return true;

			// Any other status is a failure: it starts the cooldown, so the next try comes after
			// Interval, not the next tick.
			default:
				LogBackupFailed(_logger, shootingId, result.Status, result.ErrorDetail);
				_failedAt[shootingId] = now;
				return true;
		}
	}

	/// <summary>
	/// Syncs the marks Resolve holds before the backup. Its own trouble stops here: a backup that goes
	/// through is worth more than the marks of this tick.
	/// </summary>
	private async Task SyncMarksAsync(
		IDaVinciResolveEditingService resolve,
		Guid shootingId,
		CancellationToken cancellationToken)
	{
		try
		{
			ResolveMarksResult result = await resolve.SyncMarksAsync(shootingId, cancellationToken);

			LogMarks(
				_logger,
				result.Status switch
				{
					ResolveMarksStatus.Synced when result.Changes > 0 => LogLevel.Information,
					ResolveMarksStatus.BridgeError => LogLevel.Warning,
					_ => LogLevel.Debug,
				},
				shootingId,
				result.Status,
				result.Changes,
				result.ErrorDetail);
		}
		catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
		{
			LogMarksError(_logger, shootingId, exception);
		}
	}

	private static bool WithinInterval(Dictionary<Guid, DateTimeOffset> stamps, Guid shootingId, DateTimeOffset now)
	{
		// Strictly less than Interval: at exactly fifteen minutes after the stamp the export is
		// due again.
		return stamps.TryGetValue(shootingId, out DateTimeOffset stamp) && now - stamp < Interval;
	}

	public void Dispose()
	{
		// Cancelling ends WaitForNextTickAsync, so no further tick starts; a tick already running
		// sees the token cancelled.
		_stop.Cancel();
		_stop.Dispose();
	}

	/// <summary>
	/// Runs a tick every <see cref="Tick"/> until the shutdown cancels it.
	/// </summary>
	private async Task RunAsync(CancellationToken cancellationToken)
	{
		using PeriodicTimer timer = new(Tick, _time);

		while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
		{
			await TickAsync(cancellationToken);
		}
	}

	[LoggerMessage(Message = "The Resolve project of video shoot {ShootingId} was backed up: {Status}.")]
	private static partial void LogBackedUp(
		ILogger logger,
		LogLevel level,
		Guid shootingId,
		DaVinciResolveExportStatus status);

	[LoggerMessage(
		Level = LogLevel.Debug,
		Message = "The backup of video shoot {ShootingId}'s Resolve project waits for Resolve: {Status}.")]
	private static partial void LogWaiting(
		ILogger logger,
		Guid shootingId,
		DaVinciResolveExportStatus status);

	[LoggerMessage(
		Level = LogLevel.Warning,
		Message = "The Resolve project of video shoot {ShootingId} was not backed up: {Status} {Detail}. It is tried again after the interval.")]
	private static partial void LogBackupFailed(
		ILogger logger,
		Guid shootingId,
		DaVinciResolveExportStatus status,
		string? detail);

	[LoggerMessage(
		Level = LogLevel.Warning,
		Message = "The Resolve project of video shoot {ShootingId} could not be backed up; it is tried again after the interval.")]
	private static partial void LogBackupError(ILogger logger, Guid shootingId, Exception exception);

	[LoggerMessage(
		Message = "The marks of video shoot {ShootingId} came from Resolve: {Status}, {Changes} catalog writes {Detail}")]
	private static partial void LogMarks(
		ILogger logger,
		LogLevel level,
		Guid shootingId,
		ResolveMarksStatus status,
		int changes,
		string? detail);

	[LoggerMessage(
		Level = LogLevel.Warning,
		Message = "The marks of video shoot {ShootingId} could not be taken from Resolve; the next tick tries again.")]
	private static partial void LogMarksError(ILogger logger, Guid shootingId, Exception exception);

	[LoggerMessage(
		Level = LogLevel.Warning,
		Message = "A pass of the Resolve project backup failed; the next tick tries again.")]
	private static partial void LogPassFailed(ILogger logger, Exception exception);
}

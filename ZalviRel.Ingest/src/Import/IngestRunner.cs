namespace ZalviRel.Ingest.Import;

using System.Diagnostics;
using System.Threading.Channels;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Scan;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Work;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

/// <summary>
/// Owns an import from the moment the operator confirms it: one run at a time, off the
/// request that asked for it, which keeps going when the browser does not stay. The page
/// reads Current for live progress.
/// </summary>
public sealed partial class IngestRunner : IIngestRunner, IDisposable
  {
	private sealed record Run(
	  IngestScanResult Selection,
	  Guid? ShootingId,
	  string SourceName,
	  bool MoveSourceFiles,
	  bool QueueAnalysis,
	  CancellationTokenSource Cancellation);

	private readonly IServiceScopeFactory _scopes;
	private readonly ILogger<IngestRunner> _logger;
	private readonly Channel<Run> _work = Channel.CreateUnbounded<Run>();
	private readonly Task _worker;

	private readonly CancellationTokenSource _shutdown = new();
	private CancellationTokenSource? _run;
	private int _busy;
	private long _startedAt;

	public IngestRunner(
	  IServiceScopeFactory scopes,
	  ILogger<IngestRunner> logger)
	  {
		_scopes = scopes;
		_logger = logger;

		// Daemon-style worker: reads until shutdown or the channel completes.
		_worker = Task.Run(ProcessAsync);
	  }

	/// <summary>Progress for the run underway, or null when none is.</summary>
  public IngestProgress? Current { get; private set; }

	/// <summary>What the finished run brought home, until the next one starts.</summary>
  public IngestResult? LastResult { get; private set; }

	/// <summary>Why the last run failed, until the next one starts.</summary>
  public string? Failure { get; private set; }

	/// <summary>Label of the run in flight, for composing its chip beyond the Ingest page.</summary>
  public string? SourceName { get; private set; }

	/// <summary>Whether the run in flight is an offline copy rather than an import.</summary>
  public bool Offline { get; private set; }

	/// <summary>How long the run has been going — null when nothing is.</summary>
  public TimeSpan? Elapsed =>
	Current is null
	  ? null
	  : Stopwatch.GetElapsedTime(Interlocked.Read(ref _startedAt));

  public event Action? Changed;

  /// <summary>
  /// Starts the import unless one is already running or the selection holds nothing.
  /// </summary>
  public bool TryStart(
	IngestScanResult selection,
	Guid shootingId,
	string sourceName,
	bool moveSourceFiles = false,
	bool queueAnalysis = true) =>
	  TryStartCore(selection, shootingId, sourceName, moveSourceFiles, queueAnalysis);

  /// <summary>
  /// Starts a copy that does not enter the catalog — for a card whose shooting has not been
  /// chosen yet. Nothing is announced to the catalog and no analysis is queued.
  /// </summary>
  public bool TryStartOffline(IngestScanResult selection, string sourceName) =>
	TryStartCore(selection, null, sourceName, false, false);

  private bool TryStartCore(
	IngestScanResult selection,
	Guid? shootingId,
	string sourceName,
	bool moveSourceFiles,
	bool queueAnalysis)
	{
	  ArgumentNullException.ThrowIfNull(selection);

	  // Nothing selected means nothing to do.
	  if (selection.Items.Count == 0)
		return false;

	  // The flag is the single-run gate: only the caller that flips it from 0 to 1 proceeds, and
	  // it is cleared only in RunOneAsync's finally, so a second TryStart returns false until the
	  // worker has fully finished the first run.
	  if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
		return false;

	  // State is set before the run is queued so the page sees the new run at once; the previous
	  // result and failure stay readable until this point.
	  LastResult = null;
	  Failure = null;
	  SourceName = sourceName;
	  Offline = shootingId is null;
	  Interlocked.Exchange(ref _startedAt, Stopwatch.GetTimestamp());
	  var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
	  _run = cancellation;
	  // The initial progress is built from NewCount and NewBytes, so a selection of 40 items with
	  // 12 new ones starts at 0 of 12 files.
	  Current = new IngestProgress(IngestPhase.Copying, 0, selection.NewCount, 0, selection.NewBytes, null);
	  Changed?.Invoke();

	  // The channel is unbounded, so the write succeeds while the runner is alive.
	  _work.Writer.TryWrite(
		new Run(
		  selection,
		  shootingId,
		  sourceName,
		  moveSourceFiles,
		  queueAnalysis,
		  cancellation));
	  return true;
	}

  public void Cancel() => _run?.Cancel();

  private async Task ProcessAsync()
	{
	  try
		{
		  await foreach (var run in _work.Reader.ReadAllAsync(_shutdown.Token))
			await RunOneAsync(run);
		}
	  catch (OperationCanceledException)
		{
		}
	}

  private async Task RunOneAsync(Run run)
	{
	  // The run owns its linked token source and disposes it here; Cancel reads _run, which is
	  // cleared in finally before the next run can start.
	  using var cancellation = run.Cancellation;

	  IBackgroundActivity? activity = null;
	  var job = Guid.Empty;
	  try
		{
		  // Scoped work: the ingest service and the database it writes through.
		  using var scope = _scopes.CreateScope();
		  var services = scope.ServiceProvider;

		  // Absent before the catalog exists — the service arrives only for installed estates, so
		  // construction has to find it rather than require it.
		  activity = services.GetService<IBackgroundActivity>();
		  // Without the activity service the job id is Guid.Empty and every activity call below is
		  // skipped through the null-conditional.
		  job = activity?.Start(
			run.ShootingId is null
			  ? BackgroundJobKind.OfflineCopy
			  : BackgroundJobKind.Import,
			run.SourceName) ?? Guid.Empty;

		  var ingest = services.GetRequiredService<IIngestService>();
		  var result = run.ShootingId is { } shootingId
			? await ingest.ImportAsync(
			  run.Selection,
			  shootingId,
			  run.MoveSourceFiles,
			  run.QueueAnalysis,
			  new JobProgress(this, activity, job),
			  cancellation.Token)
			: await ingest.CopyOfflineAsync(
			  run.Selection,
			  new JobProgress(this, activity, job),
			  cancellation.Token);

		  LastResult = result;
		  LogImportFinished(result.ImportedCount, result.SkippedCount, result.FailedCount, result.Cancelled);

		  // Only an import that entered the catalog is announced, once for each shooting it
		  // touched; an announcement that fails does not fail the import.
		  if (run.ShootingId is not null)
			foreach (var id in result.ShootingIds.DefaultIfEmpty(run.ShootingId.Value))
			  try
				{
				  await ImportAnnouncement.AnnounceAsync(services, id, _logger);
				}
			  catch (Exception exception)
				{
				  LogAnnounceFailed(exception);
				}

		  // Only a clean import is marked completed; cancelled runs, runs with a failed file
		  // and runs that imported nothing just finish.
		  if (run.ShootingId is not null
				&& result is not null
				&& !result.Cancelled
				&& result.ImportedCount > 0
				&& result.FailedCount == 0)
			activity?.FinishCompleted(job);
		  else
			activity?.Finish(job);
		}
	  catch (Exception exception)
		{
		  Failure = exception.Message;

		  // A cancellation requested through this run's token finishes the job with no error key;
		  // any other exception, including a cancellation from elsewhere, reports "import.failed".
		  activity?.Finish(
			job,
			exception is OperationCanceledException && cancellation.IsCancellationRequested
			  ? null
			  : "import.failed");

		  LogImportFailed(exception);
		}
	  finally
		{
		  // Order matters: progress and the run token are cleared before the busy flag drops, so a
		  // new TryStart cannot have its freshly set _run or Current wiped by this finally.
		  _run = null;
		  Current = null;
		  Interlocked.Exchange(ref _busy, 0);
		  Changed?.Invoke();
		}
	}

  /// <summary>Mirrors the engine's progress onto the runner and the background activity.</summary>
  private sealed class JobProgress : IProgress<IngestProgress>
	{
	  private readonly IngestRunner _runner;
	  private readonly IBackgroundActivity? _activity;
	  private readonly Guid _jobId;

	  public JobProgress(
		IngestRunner runner,
		IBackgroundActivity? activity,
		Guid jobId)
		{
		  _runner = runner;
		  _activity = activity;
		  _jobId = jobId;
		}

	  public void Report(IngestProgress value)
		{
		  // Runs on whatever thread the engine reports from, so Changed subscribers may be called
		  // off the thread that started the run.
		  _runner.Current = value;
		  _activity?.Report(
			_jobId,
			value.ProcessedFiles,
			value.TotalFiles,
			value.CurrentFileName,
			new(value.ProcessedBytes, value.TotalBytes, TransferDirection.Down));
		  _runner.Changed?.Invoke();
		}
	}

  /// <summary>
  /// Stops taking runs, cancels the one underway and gives the worker five seconds to
  /// wind down before it is abandoned.
  /// </summary>
  public void Dispose()
	{
	  // Completing the writer first stops new runs from being accepted; cancelling the shutdown
	  // token then also cancels the run underway through its linked source.
	  _work.Writer.TryComplete();
	  _shutdown.Cancel();

	  try
		{
		  // Waiting is capped at five seconds; a worker still busy after that keeps running while
		  // the shutdown source is disposed below.
		  _worker.Wait(TimeSpan.FromSeconds(5));
		}
	  catch (Exception exception) when
		  (exception is AggregateException or OperationCanceledException)
		{
		}

	  _shutdown.Dispose();
	}

  [LoggerMessage(
	Level = LogLevel.Information,
	Message = "Import finished: {ImportedCount} imported, {SkippedCount} known, "
	  + "{FailedCount} failed, cancelled: {Cancelled}.")]
  private partial void LogImportFinished(
	int importedCount,
	int skippedCount,
	int failedCount,
	bool cancelled);

  /// <summary>
  /// This message is logged for every exception that escapes the run, including cancellation,
  /// whatever was copied before it.
  /// </summary>
  [LoggerMessage(
	Level = LogLevel.Warning,
	Message = "Import failed before any file was copied.")]
  private partial void LogImportFailed(Exception exception);

  [LoggerMessage(
	Level = LogLevel.Warning,
	Message = "The import finished but could not announce itself to the catalog.")]
  private partial void LogAnnounceFailed(Exception exception);
  }

using System.Globalization;
using System.Threading.Channels;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Storage.DiskBackup;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Core.Storage.Transfer;
using ZalviRel.Interfaces.Storage.Backup;
using ZalviRel.Interfaces.Work;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Ingest.Backup;

/// <summary>
/// <para>
/// It runs the backup on a background thread – it can take hours – and
/// exposes the current step and the result to the page. A backup can run for hours, so it starts in the
/// background and the page polls until it's done.
/// </para>
/// <para>
/// It remembers the target and the time of a backup that completed.
/// </para>
/// </summary>
public sealed partial class DiskBackupRunner : IDiskBackupRunner, IDisposable
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<DiskBackupRunner> _logger;
    /// <summary>
    /// Unbounded, so TryWrite never fails while the writer is open; _busy keeps at most one job
    /// queued or running.
    /// </summary>
    private readonly Channel<(string Root, bool Verify)> _work = Channel.CreateUnbounded<(string Root, bool Verify)>();
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Task _worker;
    private CancellationTokenSource? _run;
    private int _busy;

    public DiskBackupRunner(IServiceScopeFactory scopes, ILogger<DiskBackupRunner> logger)
    {
        _scopes = scopes;
        _logger = logger;
        // One long-lived reader runs the jobs one at a time for the life of this object.
        _worker = Task.Run(ProcessAsync);
    }

    public DiskBackupProgress? Current { get; private set; }

    public DiskBackupResult? LastResult { get; private set; }

    public string? TargetRoot { get; private set; }

    public event Action? Changed;

    public bool TryStart(string targetRoot, bool verify = false)
    {
        // Claims the single slot atomically; a second caller gets false until the running job's
        // finally releases it.
        if (string.IsNullOrWhiteSpace(targetRoot) || Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            return false;
        }

        LastResult = null;
        TargetRoot = targetRoot;
        // Current is set before queueing so the page sees a running backup at once, before the
        // worker picks it up.
        Current = new DiskBackupProgress(0, 0, 0, 0, null);
        Changed?.Invoke();
        // Fails only after Dispose has completed the writer, in which case _busy stays set.
        _work.Writer.TryWrite((targetRoot, verify));
        return true;
    }

    /// <summary>
    /// Before the worker has picked the job up, _run is still null and this does nothing.
    /// </summary>
    public void Cancel() => _run?.Cancel();

    private async Task ProcessAsync()
    {
        try
        {
            await foreach ((string targetRoot, bool verify) in _work.Reader.ReadAllAsync(_shutdown.Token))
            {
                await RunOneAsync(targetRoot, verify);
            }
        }
        catch (OperationCanceledException)
        {
            // Host shutdown; nothing to record.
        }
    }

    private async Task RunOneAsync(string targetRoot, bool verify)
    {
        using CancellationTokenSource run = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        _run = run;

        IBackgroundActivity? activity = null;
        Guid job = Guid.Empty;
        try
        {
            using IServiceScope scope = _scopes.CreateScope();
            activity = scope.ServiceProvider.GetService<IBackgroundActivity>();
            // Without an activity service the job id stays empty and every activity call is skipped.
            job = activity?.Start(BackgroundJobKind.DiskBackup, targetRoot) ?? Guid.Empty;
            IDiskBackupService backup = scope.ServiceProvider.GetRequiredService<IDiskBackupService>();
            DiskBackupResult result = await backup.RunAsync(
                targetRoot,
                verify,
                new JobProgress(this, activity, job),
                run.Token);

            LastResult = result;
            LogBackupFinished(result.Files, result.Missing.Count, result.Cancelled, result.CatalogDump);
            // A result that is not complete, including a cancelled one, is marked incomplete
            // rather than failed.
            activity?.Finish(job, result.Complete ? null : "diskbackup.incomplete");
            await RememberAsync(scope, targetRoot, result);
        }
        catch (Exception exception)
        {
            // A cancellation that escapes as an exception finishes the job with no error key.
            activity?.Finish(job, exception is OperationCanceledException ? null : "diskbackup.failed");
            LogBackupFailed(exception);
        }
        finally
        {
            _run = null;
            Current = null;
            TargetRoot = null;
            // Released only after _run, Current and TargetRoot are cleared, so a new TryStart never has its
            // state wiped by this finally.
            Interlocked.Exchange(ref _busy, 0);
            // Raised from the worker thread; handlers must marshal to their own context.
            Changed?.Invoke();
        }
    }

    private async Task RememberAsync(IServiceScope scope, string targetRoot, DiskBackupResult result)
    {
        // Only complete backups become the remembered target and time.
        if (!result.Complete)
        {
            return;
        }

        try
        {
            ISettingsRepository settings = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();
            // CancellationToken.None so a finished backup is still written down during a cancel or
            // shutdown.
            await settings.SetValueAsync("DiskBackupTarget", targetRoot, CancellationToken.None);
            await settings.SetValueAsync(
                "LastDiskBackup",
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                CancellationToken.None);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            /* The backup finished; failing to write this down is only logged. */
            LogNotRemembered(exception);
        }
    }

    public void Dispose()
    {
        // The writer is completed before cancelling, so no new job can be queued while the worker
        // stops.
        _work.Writer.TryComplete();
        _shutdown.Cancel();
        try
        {
            // Waits at most five seconds; a backup still running after that keeps going while the
            // token is disposed.
            _worker.Wait(TimeSpan.FromSeconds(5));
        }
        catch (Exception exception) when (exception is AggregateException or OperationCanceledException)
        {
        }

        _shutdown.Dispose();
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Disk backup finished: {Files} file(s), {Missing} missing, cancelled: {Cancelled}, dump: {Dump}.")]
    private partial void LogBackupFinished(int files, int missing, bool cancelled, bool dump);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Disk backup failed.")]
    private partial void LogBackupFailed(Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The backup finished but could not be written down as this machine's last one.")]
    private partial void LogNotRemembered(Exception exception);

    /// <summary>Publishes progress to the shared activity indicator and to the page, so the two always
    /// carry the same reading of one job under <see cref="DiskBackupRunner.Changed"/>.</summary>
    private sealed class JobProgress(DiskBackupRunner runner, IBackgroundActivity? activity, Guid jobId)
        : IProgress<DiskBackupProgress>
    {
        public void Report(DiskBackupProgress value)
        {
            // Current is updated before Changed fires, so a handler reading it sees this report.
            runner.Current = value;
            activity?.Report(jobId, value.Files, value.TotalFiles, value.CurrentName,
                new TransferBytes(value.Bytes, value.TotalBytes, TransferDirection.Up));
            runner.Changed?.Invoke();
        }
    }
}

using System.Threading.Channels;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Ingest.Scan;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Storage;
using ZalviRel.Interfaces.Storage.Backup;
using ZalviRel.Interfaces.Work;
using ZalviRel.Storage.Transfer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Storage.Remote;

/// <summary>
/// Brings inbox files into their shooting once a client has confirmed the
/// upload landed.
///
/// A queue worker pulls each confirmed object down, runs media through the
/// ingest pipeline, files documents into the shooting, and removes from the
/// inbox what it took. Anything that did not file stays in the inbox.
/// </summary>
public sealed partial class UploadAdoptionQueue : IUploadAdoption, IDisposable
{
    /// <summary>
    /// The folder, directly inside the library root, that an uploaded file
    /// lands in before the library sees it.
    /// </summary>
    private const string StagingFolderName = ".ingest-inbox";

    /// <summary>
    /// The folder an uploaded document is filed into.
    /// </summary>
    public const string DocumentsFolderName = "Documents";

    /// <summary>
    /// The media side of the staging folder's fixed top-level split: the staged
    /// copies of media uploads, run through the ingest pipeline as one folder.
    /// Documents staged alongside it are filed per shooting, never by ingest.
    /// </summary>
    private const string MediaFolderName = "media";

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<UploadAdoptionQueue> _logger;
    /// <summary>
    /// Unbounded, so a write never waits for room. The writer is completed only in Dispose, so
    /// until then TryWrite always succeeds.
    /// </summary>
    private readonly Channel<AdoptionJob> _work = Channel.CreateUnbounded<AdoptionJob>();
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Task _worker;

    public UploadAdoptionQueue(IServiceScopeFactory scopes, ILogger<UploadAdoptionQueue> logger)
    {
        _scopes = scopes;
        _logger = logger;
        // The worker starts with the instance and runs for its whole lifetime. There is one
        // worker, so jobs are adopted one at a time in the order they were confirmed.
        _worker = Task.Run(ProcessAsync);
    }

    public void Enqueue(IReadOnlyList<Guid> itemIds, Guid shootingId)
    {
        ArgumentNullException.ThrowIfNull(itemIds);
        // An empty confirm queues nothing.
        if (itemIds.Count == 0) return;

        // Unbounded and never completed: a burst of confirms can only
        // queue, never block the request that made it.
        _work.Writer.TryWrite(new AdoptionJob([.. itemIds], shootingId));
    }

    private async Task ProcessAsync()
    {
        try
        {
            // Reading stops either when the writer is completed or when the shutdown token fires.
            await foreach (var job in _work.Reader.ReadAllAsync(_shutdown.Token))
            {
                try
                {
                    await AdoptAsync(job, _shutdown.Token);
                }
                catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception)
                {
                    // One confirm's failure must not stop the next one. The
                    // files stay in the inbox and confirming again retries.
                    LogAdoptionFailed(job.ShootingId, exception);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Shutdown while waiting for work; nothing to do.
        }
    }

    private async Task AdoptAsync(AdoptionJob job, CancellationToken cancellationToken)
    {
        // Each job gets its own scope, so the scoped repositories and services live only for that
        // one adoption.
        using var scope = _scopes.CreateScope();
        var services = scope.ServiceProvider;

        var uploads = services.GetRequiredService<IUploadRepository>();
        var settings = services.GetRequiredService<ISettingsRepository>();
        var storage = services.GetRequiredService<IRemoteStorage>();

        var libraryRoot = await settings.GetValueAsync("LibraryRoot", cancellationToken);
        if (string.IsNullOrWhiteSpace(libraryRoot))
        {
            // The library is where the files are to go; without it this host
            // cannot do the work at all.
            LogNoLibraryRoot(job.ShootingId);
            return;
        }

        if (!(await storage.GetSettingsAsync(cancellationToken)).IsConfigured)
        {
            // No store means no object to pull, and retrying cannot change that.
            LogNoStorage(job.ShootingId);
            return;
        }

        var activity = services.GetService<IBackgroundActivity>();
        var jobId = activity?.Start(BackgroundJobKind.InboxAdopt,
            title: $"{job.ItemIds.Count}") ?? Guid.Empty;
        // Each job gets its own staging folder, named with a fresh Guid, so two jobs never share
        // staged files.
        var staging = Path.Combine(libraryRoot, StagingFolderName, $"{Guid.CreateVersion7():N}");
        Directory.CreateDirectory(staging);

        var incomplete = false;
        try
        {
            var (media, documents) = await StageAsync(job, uploads, storage, staging, cancellationToken);
            // Returning here still runs the finally: the activity is finished and the staging
            // folder removed.
            if (media.Count == 0 && documents.Count == 0) return;

            var cleared = 0;
            IReadOnlyList<Guid> importedInto = Array.Empty<Guid>();
            if (media.Count > 0)
            {
                // Media filing is one ingest scan of the whole media folder —
                // its camera handling, series grouping and file-type routing
                // all key on folder context.
                var ingest = services.GetRequiredService<IIngestService>();
                // The scan covers only the media subfolder. Documents are staged in a sibling
                // folder and never reach the pipeline.
                var scan = await ingest.ScanAsync(
                    Path.Combine(staging, MediaFolderName),
                    progress: null, observer: null,
                    cancellationToken: cancellationToken);
                scan = scan.Accepting(ReturningKind.Purged);
                // Files are moved out of staging, not copied. Whatever is left in staging is
                // discarded with the folder.
                var result = await ingest.ImportAsync(scan, job.ShootingId, moveSourceFiles: true,
                    progress: null, cancellationToken: cancellationToken);
                importedInto = result.ShootingIds;

                // What actually filed is readable off the result: anything
                // the pipeline refused stays in the inbox to retry.
                var imported = result.Items
                    .Where(item => item.Status is IngestItemStatus.Imported or IngestItemStatus.SkippedKnown)
                    .Select(item => item.File.SourcePath)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Only items the pipeline actually filed lose their remote object and upload
                // record. Refused items keep both.
                foreach (var (id, _) in media.Where(entry => imported.Contains(entry.Path)))
                {
                    // The remote object is deleted first, then the upload record.
                    await storage.DeleteAsync(UploadKeys.ObjectKey(id), cancellationToken);
                    await uploads.DeleteItemAsync(id, cancellationToken);
                    cleared++;
                }
            }

            if (documents.Count > 0)
                cleared += await FileDocumentsAsync(services, job.ShootingId, documents,
                    uploads, storage, cancellationToken);

            // Whatever did not file keeps its inbox copy and is retried on a
            // later confirm.
            if (cleared < media.Count + documents.Count)
            {
                LogAdoptionIncomplete(media.Count + documents.Count - cleared, job.ShootingId);
                incomplete = true;
            }

            // The shootings catalog is notified even when nothing cleared.
            services.GetService<ICatalogNotifier>()?.Notify(CatalogArea.Shootings);
            if (cleared > 0)
            {
                // Back up every shooting the files landed in.
                foreach (var shootingId in importedInto.DefaultIfEmpty(job.ShootingId))
                    services.GetService<IBackupQueue>()?.Enqueue(shootingId);
            }
            LogAdopted(cleared, job.ShootingId);
        }
        finally
        {
            // A null result marks a complete adoption. Any remainder left in the inbox reports
            // "inbox.adopt_incomplete".
            activity?.Finish(jobId, incomplete ? "inbox.adopt_incomplete" : null);
            TryRemove(staging);
        }
    }

    private async Task<StagedUploads> StageAsync(
        AdoptionJob job,
        IUploadRepository uploads,
        IRemoteStorage storage,
        string staging,
        CancellationToken cancellationToken)
    {
        var media = new List<StagedFile>();
        var documents = new List<StagedFile>();
        foreach (var id in job.ItemIds)
        {
            var item = await uploads.GetItemAsync(id, cancellationToken);
            // Unknown ids and uploads not yet received are skipped silently. They are not counted
            // as incomplete and stay in the inbox.
            if (item is null || item.ReceivedAt is null) continue;

            // An upload without a media type is a document and never enters
            // the media ingest scan.
            var folder = Path.Combine(staging,
                item.MediaType is null ? DocumentsFolderName : MediaFolderName);
            Directory.CreateDirectory(folder);

            // A collision lands suffixed rather than refused: two uploads can
            // name files alike.
            var fileName = LibraryPathBuilder.MakeUniqueFileName(
                LibraryPathBuilder.SanitizeSegment(item.FileName),
                candidate => File.Exists(Path.Combine(folder, candidate)));
            var path = Path.Combine(folder, fileName);

            await storage.DownloadFileAsync(UploadKeys.ObjectKey(id), path,
                bytesReceived: null, cancellationToken);

            // The downloaded length must equal the size the upload announced. If 1000 bytes were
            // announced and 900 arrived, the copy is refused.
            var received = new FileInfo(path).Length;
            if (received != item.SizeBytes)
            {
                // A copy that stopped short must not be filed.
                LogSizeMismatch(item.FileName);
                // The short copy is deleted so the media scan of the folder cannot pick it up. Its
                // inbox copy stays for a later retry.
                File.Delete(path);
                continue;
            }

            (item.MediaType is null ? documents : media).Add(new StagedFile(id, path));
        }
        return new StagedUploads(media, documents);
    }

    /// <summary>
    /// Files the staged documents into the Documents folder of the shooting's folder in the library,
    /// and clears from the inbox each one that landed; returns how many did.
    /// </summary>
    private async Task<int> FileDocumentsAsync(IServiceProvider services, Guid shootingId,
        List<StagedFile> documents, IUploadRepository uploads, IRemoteStorage storage,
        CancellationToken cancellationToken)
    {
        var shooting = await services.GetRequiredService<IShootingRepository>().GetByIdAsync(shootingId, cancellationToken);
        if (shooting is null)
        {
            LogNoShootingFolder(shootingId);
            return 0;
        }

        var shootingAssets = await services.GetRequiredService<IAssetRepository>()
            .QueryAsync(new AssetQuery { ShootingId = shootingId }, cancellationToken);
        var libraryRoots = await services.GetRequiredService<ISettingsRepository>().GetLibraryRootsAsync(cancellationToken);
        var folder = Path.Combine(AssetLocations.ShootingFolder(libraryRoots, shootingAssets, shooting), DocumentsFolderName);
        Directory.CreateDirectory(folder);

        var cleared = 0;
        foreach (var (id, path) in documents)
        {
            // A name the folder already holds lands suffixed, as in staging.
            var target = Path.Combine(folder, LibraryPathBuilder.MakeUniqueFileName(Path.GetFileName(path),
                candidate => File.Exists(Path.Combine(folder, candidate))));
            File.Move(path, target);
            // As for media: the remote object first, then the upload record.
            await storage.DeleteAsync(UploadKeys.ObjectKey(id), cancellationToken);
            await uploads.DeleteItemAsync(id, cancellationToken);
            cleared++;
        }
        return cleared;
    }

    private void TryRemove(string staging)
    {
        // The finally's best effort: a stray folder is not worth
        // failing the completed adoption over.
        try
        {
            if (Directory.Exists(staging))
                Directory.Delete(staging, recursive: true);
        }
        catch (IOException exception)
        {
            LogStagingNotRemoved(staging, exception);
        }
    }

    public void Dispose()
    {
        // Completing the writer first stops new jobs from being queued. Cancelling then interrupts
        // the job in progress or the wait for work.
        _work.Writer.TryComplete();
        _shutdown.Cancel();
        try
        {
            // Waiting is capped at five seconds so disposal cannot hang on a slow transfer.
            _worker.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
            // Shutdown inside a download; the staged folders are only
            // discarded partial work.
        }
        _shutdown.Dispose();
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Adopted {Count} inbox file(s) into shooting {ShootingId}.")]
    private partial void LogAdopted(int count, Guid shootingId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "{Count} inbox file(s) did not import into shooting {ShootingId} and stay in the inbox.")]
    private partial void LogAdoptionIncomplete(int count, Guid shootingId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Adoption into shooting {ShootingId} failed.")]
    private partial void LogAdoptionFailed(Guid shootingId, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Cannot adopt into shooting {ShootingId}: this host has no library root.")]
    private partial void LogNoLibraryRoot(Guid shootingId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Cannot adopt into shooting {ShootingId}: this host has no storage configured.")]
    private partial void LogNoStorage(Guid shootingId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Cannot file documents into shooting {ShootingId}: it has no folder in the library.")]
    private partial void LogNoShootingFolder(Guid shootingId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Refused {FileName}: it did not arrive at the size it announced.")]
    private partial void LogSizeMismatch(string fileName);

    [LoggerMessage(Level = LogLevel.Information, Message = "Could not remove the staging folder {Path}.")]
    private partial void LogStagingNotRemoved(string path, Exception exception);

    private sealed record AdoptionJob(List<Guid> ItemIds, Guid ShootingId);

    private sealed record StagedFile(Guid Id, string Path);

    private sealed record StagedUploads(List<StagedFile> Media, List<StagedFile> Documents);
}

/*
 * Keeps a background queue of collection ids and renders image and video renditions for each
 * collection's items into a disk cache, reporting progress to subscribers as it goes. An unbounded
 * single-reader channel feeds one worker loop that the constructor starts. That loop loads a
 * collection into jobs, renders each job, and records a progress value per collection. The
 * `_queued` and `_rerun` maps together make sure a collection has at most one pass pending or
 * running, plus at most one follow-up pass. Finished files appear only through a temp-file rename,
 * and a marker file at the cache root triggers a purge of watermarked files whenever the watermark
 * key changes. Disposing completes the queue, cancels the loop and waits up to five seconds for it
 * to stop.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Media;
using ZalviRel.Core.Media;
using ZalviRel.Core.Media.Publishing;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Collections;
using ZalviRel.Interfaces.Archive;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Media.Sources;
using ZalviRel.Media.Videos;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SourceRoots = ZalviRel.Media.Sources.SourceRoots;

namespace ZalviRel.Media.Portfolio;

/// <summary>
/// The single <see cref="IPortfolioRenditionService"/>. Owns the queue of collections awaiting
/// rendition generation, the one consumer loop, the progress bookkeeping, and the progress-event
/// fan-out to subscribers.
/// </summary>
public sealed partial class PortfolioRenditionService : IPortfolioRenditionService, IDisposable
{
    /// <summary>
    /// These become the Error of a progress record. LoadFailedError is used when loading the
    /// collection throws; GenerationFailedError is set by Advance once any job of the pass fails.
    /// </summary>
    private const string GenerationFailedError = "One or more renditions failed to generate; see the server log.";
    private const string LoadFailedError = "Failed to load the collection for rendition generation; see the server log.";
    /// <summary>
    /// The marker file sits at the cache root and holds the last watermark key. RemoveOrphansAsync
    /// always keeps it.
    /// </summary>
    private const string WatermarkMarkFileName = "watermark.key";
    /// <summary>
    /// DropStaleWatermarksAsync deletes any cached file whose name contains this token when the
    /// watermark key changes.
    /// </summary>
    private const string WatermarkedFileToken = ".wm.";

    private readonly string _cacheRoot;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<PortfolioRenditionService> _logger;

    /// <summary>
    /// Because the channel is unbounded, TryWrite fails only after the writer is completed by
    /// Dispose. SingleReader matches the one worker loop.
    /// </summary>
    private readonly Channel<Guid> _queue = Channel.CreateUnbounded<Guid>(new UnboundedChannelOptions
    {
        SingleReader = true
    });

    // Queued-or-running -- one entry per collection, so the worker never renders a collection that
    // was enqueued again a moment later.
    private readonly ConcurrentDictionary<Guid, byte> _queued = new();

    // Collections that changed again while they were being rendered: the running pass predates the
    // change, so once it finishes the worker renders them a second time.
    private readonly ConcurrentDictionary<Guid, byte> _rerun = new();
    /// <summary>
    /// Holds the latest progress per collection. The final value stays after a pass ends, so
    /// GetProgress can still report it; the next pass replaces it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, RenditionProgress> _progress = new();
    /// <summary>
    /// Guarded by locking the list itself. Notify copies it so that handlers run outside the lock.
    /// </summary>
    private readonly List<Action<RenditionProgress>> _subscribers = new();
    private readonly CancellationTokenSource _shutdown = new();

    /// <summary>
    /// The internal constructor can replace the loading and job-processing steps; the public
    /// constructor passes null so the instance's own methods are used.
    /// </summary>
    private readonly Func<Guid, CancellationToken, Task<IReadOnlyList<RenditionJob>>> _loadItems;
    private readonly Func<RenditionJob, CancellationToken, Task<bool>> _process;

    /// <summary>
    /// Started in the constructor and awaited, with a timeout, in Dispose.
    /// </summary>
    private readonly Task _worker;

    public PortfolioRenditionService(IServiceScopeFactory scopeFactory, ILogger<PortfolioRenditionService> logger, string? cacheRoot = null)
        : this(scopeFactory, logger, cacheRoot, loadItems: null, process: null)
    {
    }

    internal PortfolioRenditionService(
        IServiceScopeFactory scopeFactory,
        ILogger<PortfolioRenditionService> logger,
        string? cacheRoot,
        Func<Guid, CancellationToken, Task<IReadOnlyList<RenditionJob>>>? loadItems,
        Func<RenditionJob, CancellationToken, Task<bool>>? process)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        _cacheRoot = cacheRoot ?? RenditionDefaults.CacheRoot;
        _loadItems = loadItems ?? LoadItemsAsync;
        _process = process ?? ProcessJobAsync;
        // This must stay the last assignment: the loop may run at once and reads every field set
        // above.
        _worker = Task.Run(WorkerLoopAsync);
    }

    /// <summary>
    /// The check does not tell a queued pass from a running one. Worked case: Enqueue(A) twice
    /// before A's pass ends. The first call adds A and writes it to the channel. The second call
    /// sets the rerun flag. When the pass finishes, its finally block clears A and calls Enqueue
    /// again, so exactly one more pass follows.
    /// </summary>
    public void Enqueue(Guid collectionId)
    {
        // A pass is already queued or running: mark the collection for another pass once it
        // finishes, rather than stacking a second one behind it.
        if (!_queued.TryAdd(collectionId, 0))
        {
            _rerun[collectionId] = 0;
            return;
        }

        // This fails only after Dispose completes the writer. Removing the entry then stops the id
        // from being counted as queued with no pass left to clear it.
        if (!_queue.Writer.TryWrite(collectionId))
        {
            _queued.TryRemove(collectionId, out _);
        }
    }

    /// <summary>
    /// The returned object removes this same delegate. If the same delegate is subscribed twice, it
    /// needs two disposals.
    /// </summary>
    public IDisposable Subscribe(Action<RenditionProgress> onProgress)
    {
        ArgumentNullException.ThrowIfNull(onProgress);
        lock (_subscribers)
        {
            _subscribers.Add(onProgress);
        }

        return new Subscription(this, onProgress);
    }

    /// <summary>
    /// Null until a pass for the collection has started or failed to load; afterwards it is the
    /// latest recorded state.
    /// </summary>
    public RenditionProgress? GetProgress(Guid collectionId) =>
        _progress.TryGetValue(collectionId, out var progress) ? progress : null;

    /// <summary>
    /// Dispose cancels the token straight after completing the writer, so ids still in the channel
    /// are dropped rather than drained. The resulting cancellation ends the loop quietly.
    /// </summary>
    private async Task WorkerLoopAsync()
    {
        try
        {
            await foreach (var collectionId in _queue.Reader.ReadAllAsync(_shutdown.Token))
            {
                await ProcessCollectionAsync(collectionId, _shutdown.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // Host is shutting down
        }
    }

    /// <summary>
    /// Progress moves through the pass like this. With 3 jobs where the second fails: 0/3 with no
    /// error, then 1/3 with no error, then 2/3 with the error, then 3/3 with the error. A load that
    /// throws ends the pass at 0/0 with LoadFailedError.
    /// </summary>
    private async Task ProcessCollectionAsync(Guid collectionId, CancellationToken cancellationToken)
    {
        try
        {
            IReadOnlyList<RenditionJob> jobs;
            try
            {
                jobs = await _loadItems(collectionId, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that shutdown reaches the worker loop instead of being recorded as a
                // load failure.
                throw;
            }
            catch (Exception ex)
            {
                LogCollectionUnloadable(collectionId, ex);
                var unloadable = new RenditionProgress(collectionId, 0, 0, LoadFailedError);
                _progress[collectionId] = unloadable;
                Notify(unloadable);
                return;
            }

            // A collection that no longer exists loads as an empty list, so it reports 0/0 with no
            // error.
            var started = new RenditionProgress(collectionId, 0, jobs.Count, null);
            _progress[collectionId] = started;
            Notify(started);

            foreach (var job in jobs)
            {
                bool success;
                try
                {
                    success = await _process(job, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    LogJobCrashed(job.ContentHash, collectionId, ex);
                    success = false;
                }

                // Failed jobs advance too, so Completed always reaches Total when the pass runs to
                // the end.
                Advance(collectionId, success);
            }
        }
        finally
        {
            // The entry must be removed before the rerun check. Otherwise Enqueue would find the
            // id still queued, set the rerun flag again and return without writing, and the
            // follow-up pass would be lost. The finally block also runs on cancellation; Enqueue
            // then fails to write and removes the entry it just added.
            _queued.TryRemove(collectionId, out _);
            if (_rerun.TryRemove(collectionId, out _))
            {
                Enqueue(collectionId);
            }
        }
    }

    /// <summary>
    /// Each load first runs the watermark check in its own scope, then maps every item that has a
    /// relative path into one job. The collection's watermark and zip-download flags are copied
    /// onto every job.
    /// </summary>
    private async Task<IReadOnlyList<RenditionJob>> LoadItemsAsync(Guid collectionId, CancellationToken cancellationToken)
    {
        await using var scope = _scopeFactory.CreateAsyncScope();

        // A changed watermark must not keep the stale overlay around, or a published portfolio
        // would keep serving the old branding until each image is revisited.
        await DropStaleWatermarksAsync(scope.ServiceProvider, cancellationToken);

        var collections = scope.ServiceProvider.GetRequiredService<ICollectionRepository>();
        var collection = await collections.GetWithItemsAsync(collectionId, cancellationToken);
        if (collection is null)
        {
            return Array.Empty<RenditionJob>();
        }

        return collection.Items
            // A row without a root-relative path cannot be resolved against a source root below,
            // and should not fail the collection's whole pass, so it is skipped.
            .Where(item => PublishedSource.RelativePath(item.Asset) is not null)
            .Select(item => new RenditionJob(
                PublishedSource.ContentHash(item.Asset),
                PublishedSource.RelativePath(item.Asset)!,
                PublishedSource.StorageLocation(item.Asset),
                collection.Watermark,
                collection.AllowZipDownload,
                item.Asset.ArchiveTargetId,
                IsVideo: item.Asset is Video,
                FromLook: PublishedSource.FromLook(item.Asset)))
            .ToList();
    }

    private string WatermarkMarkPath => Path.Combine(_cacheRoot, WatermarkMarkFileName);

    /// <summary>
    /// Deletes every watermarked rendition when the effective watermark key is not the one already
    /// recorded on disk, so the next pass draws them again under the new branding. Nothing is
    /// deleted on the first run -- there is nothing watermarked to be stale -- and an unchanged
    /// key is a no-op.
    /// </summary>
    private async Task DropStaleWatermarksAsync(IServiceProvider services, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(_cacheRoot))
        {
            // Nothing has been rendered yet, so there is nothing watermarked to go stale.
            return;
        }

        var settings = services.GetRequiredService<ISettingsRepository>();
        var stored = await settings.GetValueAsync("PortfolioWatermarkPath", cancellationToken);
        // The resolved overlay's key is compared with the recorded text ordinally after trimming.
        // For example, recorded "a" against effective "b" deletes the watermarked files, logs the
        // change and rewrites the marker. With no marker file, recorded is null: nothing is
        // deleted and the marker is simply written.
        var effectivePath = PortfolioRenditionGenerator.ResolveOverlay(stored).Key;

        var markPath = WatermarkMarkPath;
        var recorded = File.Exists(markPath) ? (await File.ReadAllTextAsync(markPath, cancellationToken)).Trim() : null;
        if (string.Equals(recorded, effectivePath, StringComparison.Ordinal))
        {
            return;
        }

        if (recorded is not null && Directory.Exists(_cacheRoot))
        {
            // Walks the whole cache tree and checks for cancellation before each file. A delete
            // that fails is ignored, so such a file stays until a later run.
            foreach (var path in Directory.EnumerateFiles(_cacheRoot, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (Path.GetFileName(path).Contains(WatermarkedFileToken, StringComparison.Ordinal))
                {
                    TryDelete(path);
                }
            }

            LogWatermarkChanged(recorded, effectivePath);
        }

        // The marker is written only after the sweep. A sweep cut short by cancellation leaves the
        // old key in place, so the next load sweeps again.
        Directory.CreateDirectory(_cacheRoot);
        await File.WriteAllTextAsync(markPath, effectivePath, cancellationToken);
    }

    /// <summary>
    /// A job's source on disk: a look's saved preview if the job is a look, else the file under
    /// its resolved source root.
    /// </summary>
    private static async Task<string?> ResolveSourceAsync(
        RenditionJob job,
        IServiceProvider services,
        ISettingsRepository settings,
        CancellationToken cancellationToken)
    {
        if (job.FromLook)
        {
            // Returns null when there is no saved preview; ProcessJobAsync then fails the job.
            return services.GetRequiredService<IThumbnailService>().TryGetCachedPreviewPath(job.ContentHash);
        }

        var root = await SourceRoots.ResolveAsync(
            settings,
            services.GetRequiredService<IArchiveDriveScanner>(),
            job.StorageLocation,
            job.ArchiveTargetId,
            job.RelativePath,
            cancellationToken);
        // An unresolved source root gives null, which ProcessJobAsync reports as a failed job.
        return root is null ? null : Path.Combine(root, job.RelativePath);
    }

    private async Task<bool> ProcessJobAsync(RenditionJob job, CancellationToken cancellationToken)
    {
        // Fully cached jobs return before any scope is created, so they cost only file-existence
        // checks. The same path set is used by RemoveOrphansAsync.
        if (AllRenditionsExist(job.ContentHash, job.Watermark, job.IncludeFullSize, job.IsVideo))
        {
            return true;
        }

        await using var scope = _scopeFactory.CreateAsyncScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();

        var source = await ResolveSourceAsync(job, scope.ServiceProvider, settings, cancellationToken);
        if (source is null || !File.Exists(source))
        {
            return false;
        }

        var credits = await LoadCreditsAsync(settings, cancellationToken);

        // Overlay bytes are read only for watermarked jobs; otherwise null is passed to every
        // rendition.
        var watermarkOverlay = job.Watermark
            ? PortfolioRenditionGenerator.ResolveOverlay(await settings.GetValueAsync("PortfolioWatermarkPath", cancellationToken)).Bytes
            : null;

        // A video is encoded by ffmpeg, and its still renditions are drawn from an extracted poster.
        string? videoPoster = null;
        if (job.IsVideo)
        {
            var ffmpeg = await FfmpegTools.ResolveFfmpegPathAsync(settings, cancellationToken);

            var videoPath = PortfolioRenditionCache.BuildVideoPath(_cacheRoot, job.ContentHash);
            // The web video is encoded only when it is not already cached. The poster below is
            // extracted on every call that reaches this point.
            if (!File.Exists(videoPath) && !await PortfolioRenditionGenerator.TryGenerateVideoAsync(ffmpeg, source, videoPath, cancellationToken))
            {
                LogVideoFailed(job.ContentHash);
                return false;
            }

            // A fresh name on each call keeps this poster from colliding with leftovers from
            // earlier runs.
            var posterPath = Path.Combine(Path.GetTempPath(), $"is-poster-{Guid.NewGuid():N}.jpg");
            videoPoster = posterPath;
            if (!await PortfolioRenditionGenerator.TryExtractPosterAsync(ffmpeg, source, posterPath, cancellationToken))
            {
                LogPosterFailed(job.ContentHash);
                return false;
            }

            // From here on, the still renditions are drawn from the poster rather than the video.
            source = posterPath;
        }

        try
        {
            ImageMagick.IMagickImage<byte> image;
            try
            {
                image = PortfolioRenditionGenerator.LoadSource(source);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                LogSourceUndecodable(job.ContentHash, ex);
                return false;
            }

            using (image)
            {
                var success = true;
                // Full size is never drawn for videos. A failed rendition does not stop the loop,
                // so the other sizes are still written and the job reports false.
                foreach (var (size, format, variant) in WantedRenditions(job.Watermark, job.IncludeFullSize && !job.IsVideo))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!TryGenerateOne(image, job.ContentHash, size, format, variant, credits, watermarkOverlay))
                    {
                        success = false;
                    }
                }

                return success;
            }
        }
        finally
        {
            // The extracted poster is a temp file only.
            if (videoPoster is not null && File.Exists(videoPoster))
            {
                try { File.Delete(videoPoster); }
                catch (IOException) { /* cosmetic -- a temp file costs nothing to leave behind */ }
            }
        }
    }

    /// <summary>
    /// The set actually rendered for one job: every default rendition in the collection's variant,
    /// the full size only when it is included, plus a plain full-size JPEG beside watermarked ones.
    /// </summary>
    private static IEnumerable<WantedRendition> WantedRenditions(bool watermark, bool includeFullSize)
    {
        // Worked case: watermark true with full size yields every default (size, format) as
        // Watermarked, Full included, and then Full/Jpeg/Plain. With both false it yields every
        // default except Full, as Plain.
        var variant = watermark ? RenditionVariant.Watermarked : RenditionVariant.Plain;
        foreach (var (size, format) in RenditionDefaults.All)
        {
            if (size == RenditionSize.Full && !includeFullSize)
            {
                continue;
            }

            yield return new WantedRendition(size, format, variant);
        }

        if (watermark && includeFullSize)
        {
            yield return new WantedRendition(RenditionSize.Full, RenditionFormat.Jpeg, RenditionVariant.Plain);
        }
    }

    /// <summary>
    /// Turns the rendition set into cache paths and adds the video file for videos.
    /// AllRenditionsExist and RemoveOrphansAsync both use it, so the files skipped and the files
    /// kept agree.
    /// </summary>
    private IEnumerable<string> WantedPaths(string contentHash, bool watermark, bool includeFullSize, bool isVideo)
    {
        foreach (var (size, format, variant) in WantedRenditions(watermark, includeFullSize && !isVideo))
        {
            yield return PortfolioRenditionCache.BuildPath(_cacheRoot, contentHash, size, format, variant);
        }

        if (isVideo)
        {
            yield return PortfolioRenditionCache.BuildVideoPath(_cacheRoot, contentHash);
        }
    }

    /// <summary>
    /// All stops at the first missing path.
    /// </summary>
    private bool AllRenditionsExist(string contentHash, bool watermark, bool includeFullSize, bool isVideo) =>
        WantedPaths(contentHash, watermark, includeFullSize, isVideo).All(File.Exists);

    /// <summary>
    /// Returns how many files were deleted. Items of private collections add no wanted paths, so
    /// their renditions count as orphans. Matching is ordinal on whole path strings, so a wanted
    /// path is kept only when it is spelled exactly as the directory enumeration spells it.
    /// </summary>
    public async Task<int> RemoveOrphansAsync(CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(_cacheRoot))
        {
            return 0;
        }

        var wanted = new HashSet<string>(StringComparer.Ordinal) { WatermarkMarkPath };

        await using (var scope = _scopeFactory.CreateAsyncScope())
        {
            var collections = scope.ServiceProvider.GetRequiredService<ICollectionRepository>();
            foreach (var collection in await collections.GetAllAsync(cancellationToken))
            {
                if (collection.Visibility == CollectionVisibility.Private)
                {
                    continue;
                }

                // Null when the collection disappeared after the list was read; it is then
                // skipped.
                var full = await collections.GetWithItemsAsync(collection.Id, cancellationToken);
                if (full is null)
                {
                    continue;
                }

                foreach (var item in full.Items)
                {
                    if (PublishedSource.RelativePath(item.Asset) is null)
                    {
                        continue;
                    }

                    foreach (var path in WantedPaths(PublishedSource.ContentHash(item.Asset), full.Watermark, full.AllowZipDownload, item.Asset is Video))
                    {
                        wanted.Add(path);
                    }
                }
            }
        }

        var removed = 0;
        foreach (var path in Directory.EnumerateFiles(_cacheRoot, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (wanted.Contains(path))
            {
                continue;
            }

            // A temp file past its grace window belongs to a run that died mid-write; one inside
            // it may belong to a live run about to rename it into place -- so age is the test, and
            // a file that will not go now is caught by the next pass.
            if (path.Contains(".tmp", StringComparison.Ordinal)
                && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) <= MediaCacheDefaults.AbandonedTempAge)
            {
                continue;
            }

            try
            {
                File.Delete(path);
                // Only successful deletes count toward the result.
                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                LogOrphanNotRemoved(path, ex);
            }
        }

        return removed;
    }

    /// <summary>
    /// A missing setting becomes an empty string, not null.
    /// </summary>
    private static async Task<PublishingCredits> LoadCreditsAsync(ISettingsRepository settings, CancellationToken cancellationToken)
    {
        var creator = await settings.GetValueAsync("PublishingCreator", cancellationToken) ?? string.Empty;
        var copyright = await settings.GetValueAsync("PublishingCopyright", cancellationToken) ?? string.Empty;
        var contact = await settings.GetValueAsync("PublishingContact", cancellationToken) ?? string.Empty;
        return new PublishingCredits(creator, copyright, contact);
    }

    /// <summary>Renders one (size, format) to its final path. Never overwrites a file already there.</summary>
    private bool TryGenerateOne(
        ImageMagick.IMagickImage<byte> source,
        string contentHash,
        RenditionSize size,
        RenditionFormat format,
        RenditionVariant variant,
        PublishingCredits credits,
        byte[]? watermarkOverlay)
    {
        // An existing final file counts as success. This makes reruns cheap and leaves files
        // already published untouched.
        var final = PortfolioRenditionCache.BuildPath(_cacheRoot, contentHash, size, format, variant);
        if (File.Exists(final))
        {
            return true;
        }

        var extension = format == RenditionFormat.Avif ? ".avif" : ".jpg";
        // The temp name keeps the real extension: encoder choice is by extension, so an
        // extension-less temp would silently produce JPEG content under an .avif name.
        var temp = $"{final}.{Guid.NewGuid():N}.tmp{extension}";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(final)!);
            PortfolioRenditionGenerator.GenerateFrom(source, temp, size, format, variant, credits, watermarkOverlay);

            // The rename publishes the file. A loser of a race removes its temp and keeps the
            // winner's file.
            try
            {
                // File.Move without overwrite throws IOException when the target exists, and the
                // filter treats that as a lost race. An IOException with no final file present
                // falls to the outer catch: the temp is deleted, the failure logged, and false
                // returned.
                File.Move(temp, final);
            }
            catch (IOException) when (File.Exists(final))
            {
                TryDelete(temp);
            }

            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            TryDelete(temp);
            LogRenditionFailed(contentHash, size, format, ex);
            return false;
        }
    }

    /// <summary>
    /// The add branch covers a collection with no entry yet and yields 1/1. The update branch keeps
    /// an error once set: from 2/5 with no error, a failure gives 3/5 with GenerationFailedError,
    /// and a later success keeps the error.
    /// </summary>
    private void Advance(Guid collectionId, bool success)
    {
        var progress = _progress.AddOrUpdate(
            collectionId,
            _ => new RenditionProgress(collectionId, Completed: 1, Total: 1, success ? null : GenerationFailedError),
            (_, current) => current with
            {
                Completed = current.Completed + 1,
                Error = success ? current.Error : GenerationFailedError
            });
        Notify(progress);
    }

    /// <summary>
    /// Handlers run on the calling thread, here the worker, outside the lock. A handler may
    /// therefore dispose its own subscription while this loop runs. One handler throwing is logged
    /// and does not stop the rest.
    /// </summary>
    private void Notify(RenditionProgress progress)
    {
        Action<RenditionProgress>[] handlers;
        lock (_subscribers)
        {
            handlers = _subscribers.ToArray();
        }

        foreach (var handler in handlers)
        {
            try
            {
                handler(progress);
            }
            catch (Exception ex)
            {
                LogSubscriberThrew(ex);
            }
        }
    }

    private static void TryDelete(string path)
    {
        // A file that does not exist makes File.Delete return without an exception.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* cosmetic */ }
    }

    public void Dispose()
    {
        // The writer is completed first, so any later Enqueue fails to write and clears its own
        // entry.
        _queue.Writer.TryComplete();
        _shutdown.Cancel();
        try
        {
            // Wait gives up after five seconds and disposal goes on regardless. The loop catches
            // its own cancellation, so it usually ends normally.
            _worker.Wait(TimeSpan.FromSeconds(5));
        }
        catch (Exception ex) when (ex is AggregateException or OperationCanceledException)
        {
            // Worker aborted -- expected on shutdown
        }

        _shutdown.Dispose();
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to load collection {CollectionId} for rendition generation.")]
    private partial void LogCollectionUnloadable(Guid collectionId, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Rendition generation crashed for hash {Hash} in collection {CollectionId}.")]
    private partial void LogJobCrashed(string hash, Guid collectionId, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Failed to decode source for hash {Hash}.")]
    private partial void LogSourceUndecodable(string hash, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not remove the orphaned rendition '{Path}'.")]
    private partial void LogOrphanNotRemoved(string path, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not encode the web video for hash {Hash}.")]
    private partial void LogVideoFailed(string hash);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not extract a poster frame for hash {Hash}.")]
    private partial void LogPosterFailed(string hash);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Rendition generation failed for hash {Hash} ({Size}/{Format}).")]
    private partial void LogRenditionFailed(string hash, RenditionSize size, RenditionFormat format, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "A rendition-progress subscriber threw.")]
    private partial void LogSubscriberThrew(Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "The portfolio watermark changed from {Previous} to {Current}; every watermarked rendition was dropped and will be drawn again.")]
    private partial void LogWatermarkChanged(string previous, string current);

    /// <summary>
    /// One entry of the rendition set: the size and format together with the plain or watermarked
    /// variant.
    /// </summary>
    private sealed record WantedRendition(RenditionSize Size, RenditionFormat Format, RenditionVariant Variant);

    private sealed class Subscription : IDisposable
    {
        private readonly PortfolioRenditionService _owner;
        private readonly Action<RenditionProgress> _handler;

        public Subscription(PortfolioRenditionService owner, Action<RenditionProgress> handler)
        {
            _owner = owner;
            _handler = handler;
        }

        public void Dispose()
        {
            // List.Remove drops the first equal delegate. If the same delegate was subscribed
            // twice, a second Dispose removes the other copy.
            lock (_owner._subscribers)
            {
                _owner._subscribers.Remove(_handler);
            }
        }
    }
}

using System.Runtime.ExceptionServices;
using static ZalviRel.Core.Catalog.CatalogResults;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Ingest.Scan;
using ZalviRel.Core.Media;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Storage;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Interfaces.Analysis;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Storage;
using ZalviRel.Ingest.Folders;
using System.Threading.Channels;

namespace ZalviRel.Ingest.Import;

/// <inheritdoc cref="IIngestService" />
public sealed partial class IngestService : IIngestService
{
    // The walk lists files in blocks of ScanBlockSize; a few workers hash them while up to
    // WalkAheadBlocks listed blocks wait to be read.
    private static readonly int ScanParallelism = Math.Min(4, Environment.ProcessorCount);
    private const int ScanBlockSize = 512;
    private const int WalkAheadBlocks = 64;

    // Thumbnail decodes are heavy: a quarter of the processors, at least one worker.
    private static readonly int ThumbnailParallelism = Math.Max(1, Environment.ProcessorCount / 4);
    private const int LookupBlockSize = 500;

    private IAssetRepository _assets;
    private IAssetHashRepository _hashIndex;
    private IAssetBinRepository _bin;
    private IAssetMarkRepository _marks;
    private IAssetAnalysisRepository _analyses;
    private IShootingRepository _shootings;
    private ISettingsRepository _settings;
    private IContentHasher _hasher;
    private IThumbnailService _thumbnails;
    private ICaptureMetadataExtractor _captureMetadata;
    private IAssetAnalysisQueue _analysis;
    private ForegroundWork? _foreground;
    private IVideoProxyService? _proxies;
    private IRemoteStorage? _remote;
    private IAssetLocationRepository? _locations;

    public IngestService(
        IAssetRepository assets,
        IAssetHashRepository hashIndex,
        IAssetBinRepository bin,
        IAssetMarkRepository marks,
        IAssetAnalysisRepository analyses,
        IShootingRepository shootings,
        ISettingsRepository settings,
        IContentHasher hasher,
        IThumbnailService thumbnails,
        ICaptureMetadataExtractor captureMetadata,
        IAssetAnalysisQueue analysis,
        ForegroundWork? foreground = null,
        IVideoProxyService? proxies = null,
        IRemoteStorage? remote = null,
        IAssetLocationRepository? locations = null)
    {
        _assets = assets;
        _hashIndex = hashIndex;
        _bin = bin;
        _marks = marks;
        _analyses = analyses;
        _shootings = shootings;
        _settings = settings;
        _hasher = hasher;
        _thumbnails = thumbnails;
        _captureMetadata = captureMetadata;
        _analysis = analysis;
        _foreground = foreground;
        _proxies = proxies;
        _remote = remote;
        _locations = locations;
        MediaTypes = IngestDefaults.ImportedMediaTypes;
    }

    /// <inheritdoc />
    public IReadOnlySet<AssetMediaType> MediaTypes { get; init; }

    private async Task<Dictionary<string, Asset>> AssetsByHashAsync(IEnumerable<IngestScanItem> items, CancellationToken cancellationToken)
    {
        List<string> hashes = [];
        hashes.AddRange(items.Select(item => item.ContentHash).Distinct(StringComparer.Ordinal));

        return (await _hashIndex.GetByContentHashesAsync(hashes, cancellationToken))
            .ToDictionary(asset => asset.ContentHash, StringComparer.Ordinal);
    }

    /// <summary>
    /// Deletes every source whose content remote storage already holds at exactly the source's size.
    /// Only the item's own file is deleted.
    /// </summary>
    private async Task DeleteProvenInCloudAsync(List<IngestScanItem> items, CancellationToken cancellationToken)
    {
        // Nothing to check without remote storage or without items.
        if (items.Count == 0 || _remote is null)
        {
            return;
        }

        IReadOnlyDictionary<string, long> objects;
        try
        {
            objects = await _remote.GetSizesAsync(
                [.. items.Select(item => RemoteStorageDefaults.ObjectKey(item.ContentHash)).Distinct(StringComparer.Ordinal)],
                cancellationToken);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return; // remote storage could not be reached; the files stay
        }

        foreach (IngestScanItem item in items)
        {
            // Deletes only where the size matches exactly and the file still exists; a missing key
            // or a changed size keeps the source.
            if (objects.TryGetValue(RemoteStorageDefaults.ObjectKey(item.ContentHash), out long size)
                && File.Exists(item.File.SourcePath)
                && size == new FileInfo(item.File.SourcePath).Length)
            {
                FileCleanup.TryDelete(item.File.SourcePath);
            }
        }
    }

    /// <summary>
    /// After source files have been deleted, removes the folders left empty under the source root.
    /// A drive root is never removed, nor a source root that is one of the importer's own folders —
    /// unless it is an offline batch folder.
    /// </summary>
    private static void DeleteEmptyDirectories(string sourceRoot, string libraryRoot, IReadOnlyList<string> own)
    {
        if (!Directory.Exists(sourceRoot))
        {
            return;
        }

        string root = Path.GetFullPath(sourceRoot);
        bool offline = OfflineFolder.IsBatch(libraryRoot, root);
        // A drive root is never deleted, compared case-insensitively with the path's own root.
        bool deleteSelf = !string.Equals(Path.GetPathRoot(root), root, StringComparison.OrdinalIgnoreCase)
            && (offline || !ZalviRel.Ingest.Folders.OwnDirectories.Contains(own, root));
        DeleteEmptyDirectoryTree(root, deleteSelf);
        if (offline)
        {
            // The offline folder's root goes too once it is empty.
            try
            {
                // Directory.Delete without recursion removes only an empty folder; anything left
                // inside makes it throw and the folder is kept.
                Directory.Delete(OfflineFolder.Root(libraryRoot));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Not empty or not removable: keep it.
            }
        }
    }

    private static void DeleteEmptyDirectoryTree(string folder, bool deleteSelf = true)
    {
        try
        {
            foreach (string subfolder in Directory.EnumerateDirectories(folder))
            {
                // Children are emptied first, so a parent left empty only by empty subfolders is
                // removed in the same pass.
                DeleteEmptyDirectoryTree(subfolder);
            }

            if (deleteSelf && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Directory.Delete(folder);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A folder that cannot be removed is kept — never worth breaking the import for.
        }
    }

    /// <summary>
    /// Whether two existing paths are on the same drive or volume — the condition for a move.
    /// </summary>
    private static bool SharesVolume(string firstPath, string secondPath)
    {
        DriveInfo? first = SourcePaths.FindVolume(firstPath);
        DriveInfo? second = SourcePaths.FindVolume(secondPath);
        // A volume that cannot be found counts as different, so the file is copied rather than
        // moved.
        return first is not null && second is not null && string.Equals(first.Name, second.Name, StringComparison.Ordinal);
    }

    private static void DeletePartialFiles(string folder)
    {
        foreach (string partial in Directory.EnumerateFiles(folder, "*.ingestpart"))
        {
            FileCleanup.TryDelete(partial);
        }
    }

    /// <summary>
    /// Moves a file the import already landed back to its source, if the source is gone.
    /// </summary>
    private static void TryMoveBack(string targetPath, string sourcePath)
    {
        try
        {
            // A source path that exists again is left alone; the library copy is never moved over
            // it.
            if (File.Exists(targetPath) && !File.Exists(sourcePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(sourcePath)!);
                File.Move(targetPath, sourcePath);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The file stays in the library; the failed item is reported.
        }
    }

    /// <inheritdoc />
    public async Task<IngestScanResult> ScanAsync(string sourceRoot, IProgress<IngestProgress>? progress = null, IIngestScanObserver? observer = null, bool offline = false, CancellationToken cancellationToken = default)
    {
        using IDisposable? background = _foreground?.Begin();
        List<string> unreadable = [];
        Dictionary<string, int> skipped = new(StringComparer.Ordinal);
        Dictionary<string, int> notImported = new(StringComparer.Ordinal);
        List<string> ownDirectories = await ZalviRel.Ingest.Folders.OwnDirectories.LoadAsync(_settings, cancellationToken);
        HashSet<string> seenInBatch = new(StringComparer.Ordinal);
        int duplicatesOnSource = 0;

        List<IngestScanItem> items = [];
        int totalFiles = 0;
        long totalBytes = 0, processedBytes = 0;
        int processedFiles = 0;

        // Thumbnails run on their own workers, overlapped with the hashing, so their decodes do
        // not hold up the scan.
        Channel<(IngestSourceFile File, string Hash, bool KnownInIndex, ReturningKind? Returning)> thumbnailJobs = System.Threading.Channels.Channel.CreateUnbounded<(IngestSourceFile File, string Hash, bool KnownInIndex, ReturningKind? Returning)>();
        // Started with CancellationToken.None so each worker always runs and can end through its
        // own cancellation handling; otherwise WhenAll could fault before the scan completes.
        Task[] thumbnailWorkers = [.. Enumerable.Range(0, ThumbnailParallelism).Select(_ =>
            Task.Run(() => GenerateThumbnailsAsync(thumbnailJobs.Reader, observer, cancellationToken), CancellationToken.None))];

        using CancellationTokenSource walkCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        CancellationToken walkToken = walkCancellation.Token;

        // Bounded with WalkAheadBlocks slots: with 64 blocks of 512 files, about 32768 listed
        // files can wait before the walk pauses.
        Channel<IngestSourceFile[]> blocks = System.Threading.Channels.Channel.CreateBounded<IngestSourceFile[]>(new BoundedChannelOptions(WalkAheadBlocks) { SingleReader = true, SingleWriter = true });
        Exception? walkFailure = null;
        Task walk = Task.Run(async () =>
        {
            try
            {
                foreach (IngestSourceFile[] block in EnumerateMediaFiles(new DirectoryInfo(sourceRoot), ownDirectories, MediaTypes, unreadable, skipped, notImported, walkToken).Chunk(ScanBlockSize))
                {
                    // A block's files are listed but not yet hashed: report them as they
                    // arrive, so the count climbs while the hashing still runs.
                    Interlocked.Add(ref totalFiles, block.Length);
                    Interlocked.Add(ref totalBytes, block.Sum(file => file.SizeBytes));
                    observer?.FilesDiscovered(block);
                    // Blocks while the buffer is full, which paces the walk to the hashing.
                    await blocks.Writer.WriteAsync(block, walkToken);
                }
            }
            catch (Exception error)
            {
                walkFailure = error;
            }
            finally
            {
                // Completed even on failure, or the reader loop below would wait forever.
                blocks.Writer.Complete();
            }
        }, CancellationToken.None);

        // A failed walk must stop the workers and still reach the caller: the walker keeps the
        // error, and it is rethrown below once the walk has been cancelled and awaited.
        Exception? indexFailure = null;
        try
        {
            // With a single reader and a single writer, blocks arrive in walk order, which keeps
            // items ordered like the source tree.
            await foreach (IngestSourceFile[] block in blocks.Reader.ReadAllAsync(cancellationToken))
            {
                (string Hash, bool KnownInIndex, ReturningKind? Returning)?[] scanned = new (string, bool, ReturningKind?)?[block.Length];

                // Hashing runs ahead while a dedicated index task resolves matches for the files
                // already hashed.
                Channel<(int Index, IngestSourceFile File, string Hash)> indexJobs = System.Threading.Channels.Channel.CreateUnbounded<(int Index, IngestSourceFile File, string Hash)>();
                Task indexWorker = Task.Run(() => ResolveKnownContentAsync(indexJobs.Reader, scanned, thumbnailJobs.Writer, observer, offline, cancellationToken), CancellationToken.None);
                try
                {
                    await Parallel.ForEachAsync(
                        Enumerable.Range(0, block.Length),
                        new ParallelOptions { MaxDegreeOfParallelism = IngestService.ScanParallelism, CancellationToken = cancellationToken },
                        async (int index, CancellationToken token) =>
                        {
                            IngestSourceFile file = block[index];
                            IProgress<long>? hashProgress = progress is null ? null : new DelegateProgress<long>(bytes =>
                                progress.Report(new IngestProgress(IngestPhase.Scanning, Volatile.Read(ref processedFiles), totalFiles, Interlocked.Add(ref processedBytes, bytes), totalBytes, file.FileName)));

                            try
                            {
                                string hash = await _hasher.ComputeHashAsync(file.SourcePath, hashProgress, token);
                                // The index worker fills scanned by Index, so results land in
                                // block order whatever order hashing finishes.
                                await indexJobs.Writer.WriteAsync((index, file, hash), token);
                            }
                            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                            {
                                // Hashing runs in parallel and the walker may add directories
                                // concurrently, so the shared list is locked.
                                lock (unreadable)
                                {
                                    unreadable.Add(file.SourcePath);
                                }
                            }

                            // Counted for unreadable files too, so the processed count reaches the
                            // total.
                            Interlocked.Increment(ref processedFiles);
                        });
                }
                finally
                {
                    // Completing the writer lets the index worker drain what is left and return;
                    // without it the await below would never finish.
                    indexJobs.Writer.Complete();
                    try
                    {
                        // Every block waits for its index worker, so scanned is fully written
                        // before the loop below reads it.
                        await indexWorker;
                    }
                    catch (Exception error)
                    {
                        // Kept rather than thrown here so the walk and thumbnail workers are still
                        // stopped and awaited in the outer finally.
                        indexFailure = error;
                    }
                }

                for (int i = 0; i < block.Length; i++)
                {
                    // A null slot means the file could not be read or its index lookup never ran;
                    // it is left out of the items and counted only in unreadable paths.
                    if (scanned[i] is not (var hash, var knownInIndex, var returning))
                    {
                        continue;
                    }

                    // A second copy of new content on the same source counts as known, so it is imported once.
                    bool duplicate = !knownInIndex && !seenInBatch.Add(hash);
                    if (duplicate)
                    {
                        duplicatesOnSource++;
                    }

                    // A source duplicate drops its returning kind so the bin prompt applies once,
                    // to the first copy.
                    items.Add(new IngestScanItem(block[i], hash, knownInIndex || duplicate, duplicate ? null : returning));
                }

                // The index worker has failed, so later blocks would have nobody to resolve them;
                // the loop stops and the error is rethrown after cleanup.
                if (indexFailure is not null)
                {
                    break;
                }
            }
        }
        finally
        {
            // Stop the walk too — a failure downstream of it (cancellation, the index worker) must
            // not leave the enumeration running unobserved.
            await walkCancellation.CancelAsync();
            // Awaiting the walk after cancelling it ensures walkFailure is final and no
            // enumeration runs past this method.
            await walk;
            // Completed only after every index worker has finished, since they are the only
            // writers; completing earlier would make their writes throw.
            thumbnailJobs.Writer.Complete();
            await Task.WhenAll(thumbnailWorkers);
        }

        if (indexFailure is not null)
        {
            ExceptionDispatchInfo.Throw(indexFailure);
        }

        // Cancelling walkToken in the finally block makes the walk end with
        // OperationCanceledException even on success, so that exception alone is not a failure.
        if (walkFailure is not null && walkFailure is not OperationCanceledException)
        {
            // The cancellation-triggered exit above is the normal way out; anything else is a failure.
            ExceptionDispatchInfo.Throw(walkFailure);
        }

        return new IngestScanResult
        {
            SourceRoot = sourceRoot,
            Items = items,
            UnreadablePaths = unreadable,
            SkippedByExtension = skipped,
            SkippedMediaCount = notImported.Values.Sum(),
            DuplicateOnSourceCount = duplicatesOnSource
        };
    }

    /// <summary>
    /// Resolves, a batch at a time, whether each hashed source file is already in the library and
    /// whether its content is in the bin; reports each file and queues a thumbnail where none is cached.
    /// </summary>
    private async Task ResolveKnownContentAsync(
        ChannelReader<(int Index, IngestSourceFile File, string Hash)> jobs,
        (string Hash, bool KnownInIndex, ReturningKind? Returning)?[] scanned,
        ChannelWriter<(IngestSourceFile File, string Hash, bool KnownInIndex, ReturningKind? Returning)> thumbnailJobs,
        IIngestScanObserver? observer,
        bool offline,
        CancellationToken cancellationToken)
    {
        List<(int Index, IngestSourceFile File, string Hash)> batch = [];
        // Reads everything already queued as one batch, so one lookup pair serves as many hashes
        // as have been hashed meanwhile.
        while (await jobs.WaitToReadAsync(cancellationToken))
        {
            batch.Clear();
            while (jobs.TryRead(out (int Index, IngestSourceFile File, string Hash) entry))
            {
                batch.Add(entry);
            }

            // WaitToReadAsync may report data another read already took; an empty batch is skipped
            // rather than queried.
            if (batch.Count == 0)
            {
                continue;
            }

            HashSet<string> known = new(StringComparer.Ordinal);
            Dictionary<string, ReturningKind> returning = new(StringComparer.Ordinal);
            if (!offline)
            {
                // Both lookups over the same set run at once. An offline source holds nothing the
                // catalog knows, so its lookups are skipped.
                string[] hashes = [.. batch.Select(entry => entry.Hash).Distinct(StringComparer.Ordinal)];
                Task<IReadOnlyCollection<string>> knownTask = _hashIndex.GetExistingHashesAsync(hashes, cancellationToken);
                Task<IReadOnlyList<ReturningContent>> returningTask = _bin.GetReturningAsync(hashes, cancellationToken);
                await Task.WhenAll(knownTask, returningTask);
                known.UnionWith(await knownTask);
                foreach (ReturningContent content in await returningTask)
                {
                    // A bin entry without an asset id stands for content deleted outright; one
                    // with an id is still in the trash.
                    returning.Add(content.ContentHash, content.AssetId is null ? ReturningKind.Purged : ReturningKind.InBin);
                }
            }

            foreach ((int index, IngestSourceFile file, string hash) in batch)
            {
                bool knownInIndex = known.Contains(hash);
                ReturningKind? returnKind = returning.TryGetValue(hash, out ReturningKind kind) ? kind : null;
                scanned[index] = (hash, knownInIndex, returnKind);
                bool hasThumbnail = _thumbnails.TryGetCachedPath(hash) is not null;

                observer?.ItemScanned(new IngestScanItem(file, hash, knownInIndex, returnKind), hasThumbnail);
                if (!hasThumbnail)
                {
                    // Only files without a cached thumbnail are queued for one.
                    await thumbnailJobs.WriteAsync((file, hash, knownInIndex, returnKind), cancellationToken);
                }
            }
        }
    }

    private async Task GenerateThumbnailsAsync(
        ChannelReader<(IngestSourceFile File, string Hash, bool KnownInIndex, ReturningKind? Returning)> jobs,
        IIngestScanObserver? observer,
        CancellationToken cancellationToken)
    {
        try
        {
            await foreach ((IngestSourceFile file, string hash, bool knownInIndex, ReturningKind? returning)
                in jobs.ReadAllAsync(cancellationToken))
            {
                string? thumbnailPath = null;
                try
                {
                    // The hash is passed so the thumbnail can be cached by content and found again
                    // through TryGetCachedPath.
                    thumbnailPath = await _thumbnails.GenerateAsync(file.SourcePath, file.MediaType, hash, cancellationToken);
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    // A corrupt or unreadable source just keeps its placeholder.
                }

                if (thumbnailPath is not null)
                {
                    // Reported a second time with a thumbnail, replacing the placeholder the index
                    // worker reported.
                    observer?.ItemScanned(new IngestScanItem(file, hash, knownInIndex, returning), true);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The scan was cancelled.
        }
    }

    /// <summary>
    /// Lists the media files under <paramref name="directory"/>, directory by directory in ordinal
    /// name order, so the first files appear while the rest of the tree is still being walked.
    /// </summary>
    private static IEnumerable<IngestSourceFile> EnumerateMediaFiles(
        DirectoryInfo directory,
        IReadOnlyList<string> own,
        IReadOnlySet<AssetMediaType> mediaTypes,
        List<string> unreadable,
        Dictionary<string, int> skipped,
        Dictionary<string, int> notImported,
        CancellationToken cancellationToken)
    {
        FileSystemInfo[]? entries = null;
        try
        {
            // GetFileSystemInfos — one round trip per directory instead of a name enumeration plus a
            // stat per entry.
            entries = directory.GetFileSystemInfos();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // One protected folder must not abort the whole scan; it is reported in the result.
            lock (unreadable)
            {
                unreadable.Add(directory.FullName);
            }
        }

        if (entries is null)
        {
            yield break;
        }

        // Ordinal sorting makes the order, and so which duplicate comes first, the same on every
        // run and platform.
        Array.Sort(entries, static (left, right) => string.CompareOrdinal(left.Name, right.Name));

        foreach (FileSystemInfo entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Hidden and system entries are skipped for files and folders alike, so nothing under
            // a hidden folder is listed.
            if ((entry.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
            {
                continue;
            }

            switch (entry)
            {
                case DirectoryInfo subdirectory:
                {
                    // Reparse points are not followed, which keeps links from causing loops or
                    // leaving the source tree.
                    if ((subdirectory.Attributes & FileAttributes.ReparsePoint) != 0
                        || IngestDefaults.JunkDirectoryNames.Contains(subdirectory.Name)
                        || ZalviRel.Ingest.Folders.OwnDirectories.Contains(own, subdirectory.FullName))
                    {
                        continue;
                    }

                    foreach (IngestSourceFile file in EnumerateMediaFiles(subdirectory, own, mediaTypes, unreadable, skipped, notImported, cancellationToken))
                    {
                        yield return file;
                    }

                    break;
                }
                case FileInfo file:
                {
                    AssetMediaType? mediaType = MediaFileTypes.Classify(file.Name);
                    if (mediaType is not { } kind)
                    {
                        // Not media: count its extension so the result can say what the source held.
                        string extension = System.IO.Path.GetExtension(file.Name);
                        // Sidecar extensions are left out of the skipped counts because sidecars
                        // travel with their media files.
                        if (!string.IsNullOrEmpty(extension) && !MediaSidecars.Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                        {
                            string key = extension.ToLowerInvariant();
                            skipped[key] = skipped.GetValueOrDefault(key) + 1;
                        }

                        break;
                    }

                    if (!mediaTypes.Contains(kind))
                    {
                        // Media the library does not import: counted by extension as well.
                        string key = System.IO.Path.GetExtension(file.Name).ToLowerInvariant();
                        notImported[key] = notImported.GetValueOrDefault(key) + 1;
                        break;
                    }

                    yield return new IngestSourceFile(file.FullName, file.Name, file.Length, kind, HasSidecars: MediaSidecars.FindAll(file.FullName).Count > 0);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Copies the sidecars of files the library already holds beside their library copy and applies
    /// the metadata of an adopted XMP. With <paramref name="moveSourceFiles"/>, each adopted sidecar's
    /// source is deleted. Returns how many sidecars were adopted.
    /// </summary>
    private async Task<int> AdoptSidecarsForKnownAsync(IngestScanResult scan, IReadOnlyList<string> libraryRoots, bool moveSourceFiles, CancellationToken cancellationToken)
    {
        // Content coming back from the bin is excluded; only files that are live in the library
        // get sidecars adopted.
        List<IngestScanItem> known = [.. scan.Items.Where(item => item.IsKnown && item.Returning is null)];
        if (known.Count == 0)
        {
            return 0;
        }

        string? workingRoot = await _settings.GetValueAsync("WorkingRoot", cancellationToken);
        int adopted = 0;
        IEnumerable<(IngestScanItem Item, IReadOnlyList<string> Sidecars)> withSidecars = known
            .Select(item => (item, sidecars: MediaSidecars.FindAll(item.File.SourcePath)))
            .Where(entry => entry.sidecars.Count > 0);

        // Blocks of LookupBlockSize (500) keep each hash lookup to a bounded number of hashes.
        foreach ((IngestScanItem Item, IReadOnlyList<string> Sidecars)[] block in withSidecars.Chunk(LookupBlockSize))
        {
            Dictionary<string, Asset> byHash = await AssetsByHashAsync(block.Select(entry => entry.Item), cancellationToken);
            foreach ((IngestScanItem scanItem, IReadOnlyList<string> fileSidecars) in block)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Asset? asset = byHash.GetValueOrDefault(scanItem.ContentHash);
                string? indexedPath = asset is null ? null : LibraryFolders.PathOf(asset, libraryRoots, workingRoot);
                // The path comparison ignores case, so a source that is itself the library copy is
                // skipped even when the case differs.
                if (asset is null || indexedPath is null || !File.Exists(indexedPath)
                    || string.Equals(Path.GetFullPath(indexedPath), Path.GetFullPath(scanItem.File.SourcePath), StringComparison.OrdinalIgnoreCase))
                {
                    // No library copy elsewhere to adopt beside.
                    continue;
                }

                bool carriesMetadata = false;
                foreach (string sidecar in fileSidecars)
                {
                    string target = Path.Combine(Path.GetDirectoryName(indexedPath)!, MediaSidecars.NameBeside(Path.GetFileName(indexedPath), sidecar));
                    if (File.Exists(target))
                    {
                        continue; // one is already beside the file
                    }

                    try
                    {
                        File.Copy(sidecar, target);
                        adopted++;
                        // Only an XMP carries metadata worth reading again; other sidecars are
                        // just copied.
                        carriesMetadata |= string.Equals(Path.GetExtension(sidecar), ".xmp", StringComparison.OrdinalIgnoreCase);
                        if (moveSourceFiles)
                        {
                            FileCleanup.TryDelete(sidecar);
                        }
                    }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                    {
                        // Best effort: a sidecar that cannot be copied stays at its source.
                    }
                }

                if (carriesMetadata)
                {
                    await ApplySidecarMetadataAsync(asset, indexedPath, scanItem.File.MediaType, cancellationToken);
                }
            }
        }

        return adopted;
    }

    /// <summary>
    /// Reads the capture metadata of a library file whose sidecar was just adopted and stores it,
    /// with its keywords as tags.
    /// </summary>
    private async Task ApplySidecarMetadataAsync(Asset asset, string indexedPath, AssetMediaType mediaType, CancellationToken cancellationToken)
    {
        try
        {
            CaptureMetadata metadata = await _captureMetadata.ExtractAsync(indexedPath, mediaType, cancellationToken);
            await _analyses.SetCaptureMetadataAsync(asset.Id, metadata, cancellationToken);
            if (metadata.Keywords.Count > 0)
            {
                await _marks.SetTagsAsync(asset.Id, metadata.Keywords, TagSource.Sidecar, cancellationToken);
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Reading metadata is best effort: never worth failing the import.
        }
    }

    private async Task<string> ImportFileAsync(
        IngestScanItem item,
        string targetFolder,
        string targetFileName,
        bool mayRename,
        IProgress<long>? copyProgress,
        Action<IngestPhase> report,
        CancellationToken cancellationToken,
        Action<string>? onRenamed = null)
    {
        string preferredPath = Path.Combine(targetFolder, targetFileName);

        // A byte-identical copy already at the preferred name IS this file: nothing to copy.
        if (File.Exists(preferredPath) && await _hasher.ComputeHashAsync(preferredPath, null, cancellationToken) == item.ContentHash)
        {
            return preferredPath;
        }

        // The chosen name leaves room for the sidecars that travel with the file.
        IReadOnlyList<IncomingSidecar> sidecars = [.. MediaSidecars.FindAll(item.File.SourcePath).Select(MediaSidecars.Incoming)];
        // The unique name is chosen with the sidecars in mind, so none of the sidecars' names
        // clash either.
        string fileName = MediaFileNaming.MakeUniqueMediaName(targetFolder, targetFileName, sidecars);
        string targetPath = Path.Combine(targetFolder, fileName);

        // A source that may be moved and still has its scanned size is moved instead of copied.
        if (mayRename && new FileInfo(item.File.SourcePath).Length == item.File.SizeBytes)
        {
            // A move is not hashed again; if it fails it throws before the rename is reported.
            File.Move(item.File.SourcePath, targetPath);
            copyProgress?.Report(item.File.SizeBytes);
            onRenamed?.Invoke(targetPath);
            return targetPath;
        }

        // The copy lands under a partial name and gets its real name only once verified, so a
        // crash never leaves an unverified file under a media name.
        string partialPath = targetPath + ".ingestpart";
        try
        {
            string actualHash = await _hasher.CopyAndComputeHashAsync(item.File.SourcePath, partialPath, copyProgress, cancellationToken);
            // The source's write time is kept, since the target name pattern and later reads may
            // depend on it.
            System.IO.File.SetLastWriteTimeUtc(partialPath, System.IO.File.GetLastWriteTimeUtc(item.File.SourcePath));
            report(IngestPhase.Verifying);

            // Verified against the scan-time hash: a source that changed since the scan fails.
            if (actualHash != item.ContentHash)
            {
                throw new IOException($"Verification failed for '{item.File.FileName}': the copy does not match the scanned source.");
            }

            File.Move(partialPath, targetPath);
            return targetPath;
        }
        catch
        {
            // Any failure, cancellation included, removes the partial file before the exception
            // goes on.
            FileCleanup.TryDelete(partialPath);
            throw;
        }
    }

    private static string TargetFileName(IngestScanItem item, Shooting shooting, string pattern)
    {
        // An empty pattern keeps the source file name unchanged.
        if (pattern.Length == 0)
        {
            return item.File.FileName;
        }

        return LibraryNaming.ExpandFileName(
            pattern,
            item.File.FileName,
            File.GetLastWriteTime(item.File.SourcePath),
            shooting.Client?.Name ?? shooting.Project?.Client?.Name,
            shooting.Title,
            item.ContentHash);
    }

    private async Task<Asset> RegisterAssetAsync(IngestScanItem item, string targetPath, string libraryRoot, Guid shootingId, CancellationToken cancellationToken, Action? onRegistered = null)
    {
        string fileName = Path.GetFileNameWithoutExtension(targetPath);
        string fileExtension = Path.GetExtension(targetPath).ToLowerInvariant();
        // Stored with forward slashes so the relative path is the same on every platform.
        string relativePath = Path.GetRelativePath(libraryRoot, targetPath).Replace('\\', '/');
        CaptureMetadata metadata = await _captureMetadata.ExtractAsync(targetPath, item.File.MediaType, cancellationToken);

        Asset asset = item.File.MediaType switch
        {
            AssetMediaType.Video => new Video
            {
                ContentHash = item.ContentHash,
                FileName = fileName,
                FileExtension = fileExtension,
                RelativePath = relativePath,
                ShootingId = shootingId,
                VideoCodec = metadata.VideoCodec,
                FrameRate = metadata.FrameRate
            },
            AssetMediaType.Audio => new Audio
            {
                ContentHash = item.ContentHash,
                FileName = fileName,
                FileExtension = fileExtension,
                RelativePath = relativePath,
                ShootingId = shootingId
            },
            _ => new Asset
            {
                ContentHash = item.ContentHash,
                FileName = fileName,
                FileExtension = fileExtension,
                RelativePath = relativePath,
                ShootingId = shootingId
            }
        };

        ApplyCaptureMetadata(asset, metadata);
        await _assets.AddAsync(asset, cancellationToken);
        // Runs right after the row exists, before tagging, so a caller can record the registration
        // even if tagging then throws.
        onRegistered?.Invoke();
        if (metadata.Keywords.Count > 0)
        {
            await _marks.SetTagsAsync(asset.Id, metadata.Keywords, TagSource.Sidecar, cancellationToken);
        }

        return asset;
    }

    /// <summary>
    /// Copies the sidecars beside <paramref name="sourcePath"/> beside <paramref name="targetPath"/>,
    /// overwriting, and returns the source sidecars that were copied.
    /// </summary>
    private static List<string> CopySidecars(string sourcePath, string targetPath)
    {
        List<string> copied = [];
        foreach (string sidecar in MediaSidecars.FindAll(sourcePath))
        {
            try
            {
                // Overwrites, unlike adoption, because the target is a file this import just
                // placed.
                File.Copy(sidecar, Path.Combine(Path.GetDirectoryName(targetPath)!, MediaSidecars.NameBeside(Path.GetFileName(targetPath), sidecar)), true);
                copied.Add(sidecar);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Best effort: a sidecar that cannot be copied is left out.
            }
        }

        return copied;
    }

    private static void ApplyCaptureMetadata(Asset asset, CaptureMetadata metadata)
    {
        asset.CameraMake = metadata.CameraMake;
        asset.CameraModel = metadata.CameraModel;
        asset.LensModel = metadata.LensModel;
        asset.FocalLengthMm = metadata.FocalLengthMm;
        asset.Aperture = metadata.Aperture;
        asset.Iso = metadata.Iso;
        asset.ExposureTimeSeconds = metadata.ExposureTimeSeconds;
        asset.DateTaken = metadata.DateTaken;
        asset.FlashFired = metadata.FlashFired;
        asset.WhiteBalance = metadata.WhiteBalance;
        asset.ColorSpace = metadata.ColorSpace;
        asset.GpsLatitude = metadata.GpsLatitude;
        asset.GpsLongitude = metadata.GpsLongitude;
        asset.Rating = metadata.Rating;
        asset.ColorLabel = metadata.ColorLabel;

        // Resolution is set only when both dimensions are known, so no asset has only one of them.
        if (metadata.PixelWidth is { } width && metadata.PixelHeight is { } height)
        {
            asset.ResolutionWidth = width;
            asset.ResolutionHeight = height;
        }

        if (asset is Video video && metadata.Duration is { } duration)
        {
            video.Duration = duration;
        }
    }

    private sealed record Target(Shooting Shooting, string Folder, bool MayRename);
}

using ZalviRel.Core.Catalog;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Ingest.Inventory;
using ZalviRel.Core.Ingest.Scan;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Ingest.Import;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Ingest.Inventory;

/// <summary>
/// Imports a batch of stocktaken folders (see <see cref="IInventoryImportService"/>). Each folder
/// is scanned, filed into a new shooting and announced. Its byte-identical source files are then
/// swept.
/// </summary>
/// <param name="ingest">The ingest service that scans and imports one source at a time.</param>
/// <param name="shootings">The shootings repository.</param>
/// <param name="assets">The asset repository, for placing the source files.</param>
/// <param name="settings">The settings repository, for the library root.</param>
/// <param name="hasher">The content hasher used to compare source against library.</param>
/// <param name="captureMetadata">Reads capture dates for the production-date fallback.</param>
/// <param name="services">Resolves the catalogue announcement and Lightroom looks.</param>
/// <param name="logger">The logger.</param>
public sealed partial class InventoryImportService(
    IIngestService ingest,
    IShootingRepository shootings,
    IAssetRepository assets,
    ISettingsRepository settings,
    IContentHasher hasher,
    ICaptureMetadataExtractor captureMetadata,
    IServiceProvider services,
    ILogger<InventoryImportService> logger) : IInventoryImportService
{
    /// <inheritdoc/>
    public async Task<InventoryImportResult> ImportAsync(
        IReadOnlyList<InventoryImportEntry> entries,
        bool queueAnalysis = true,
        IProgress<InventoryImportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var folders = new List<InventoryImportFolderResult>(entries.Count);
        var cancelled = false;
        var unreachable = false;
        var filesTotal = entries.Sum(entry => entry.FileCount);
        var filesCompleted = 0;
        // The loop stops before the next folder once a cancellation or an unreachable catalogue
        // has been seen. Folders already processed keep their results.
        for (var index = 0; index < entries.Count && !cancelled && !unreachable; index++)
        {
            var entry = entries[index];
            var filesBefore = filesCompleted;
            var fileProgress = progress is null
                ? null
                : new DelegateProgress<IngestProgress>(file => progress.Report(new InventoryImportProgress(
                    index,
                    entries.Count,
                    entry.Title,
                    file,
                    filesBefore + FilesInFolder(entry.FileCount, file),
                    filesTotal)));
            // Report the folder up front, so the current folder shows before its first file completes.
            progress?.Report(new InventoryImportProgress(
                index,
                entries.Count,
                entry.Title,
                null,
                filesBefore,
                filesTotal));
            try
            {
                folders.Add(await ImportFolderAsync(entry, queueAnalysis, fileProgress, cancellationToken));
                // A folder can return normally while cancellation was requested mid-way. Checking
                // the token here stops the batch after that folder's result has been recorded.
                cancelled = cancellationToken.IsCancellationRequested;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                cancelled = true;
            }
            catch (Exception exception) when (CatalogReachability.IsUnreachable(exception, cancellationToken))
            {
                // The catalogue went away part way through the batch: finishing could only strand
                // the remaining folders mid-flight. Stop cleanly, folders already done stand.
                folders.Add(new InventoryImportFolderResult(
                    entry.FolderPath, null, 0, 0, 0, exception.Message, 0));
                // An unreachable catalogue ends the batch but is not reported as cancellation. The
                // result only shows it through this folder's error message.
                unreachable = true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // One unreadable folder fails that folder only.
                folders.Add(new InventoryImportFolderResult(
                    entry.FolderPath, null, 0, 0, 0, exception.Message, 0));
            }

            // This advances by the folder's declared count whether it succeeded, failed or was
            // cancelled, so the overall total stays consistent with filesTotal.
            filesCompleted = filesBefore + entry.FileCount;
        }

        progress?.Report(new InventoryImportProgress(
            folders.Count,
            entries.Count,
            null,
            null,
            filesCompleted,
            filesTotal));

        return new InventoryImportResult { Folders = folders, Cancelled = cancelled };
    }

    /// <summary>
    /// The files of a folder counted as done so far: the first phase fills the first half of the
    /// folder's count, every later phase the second half.
    /// </summary>
    private static int FilesInFolder(int folderFiles, IngestProgress file)
    {
        var copying = folderFiles / 2;
        var within = Math.Clamp(file.ProcessedFiles, 0, copying);
        // Scanning fills the first half of the folder's count and any later phase fills the second
        // half, so the figure never goes backwards. With 10 files, copying is 5; scan progress of
        // 7 clamps to 5, and import progress of 3 gives 5 + 3 = 8. With an odd count the halves
        // are uneven, and the folder's full count is only reached when the loop sets
        // filesCompleted.
        return file.Phase != IngestPhase.Scanning ? copying + within : within;
    }

    /// <summary>Scans, imports and sweeps one folder; returns its per-folder record.</summary>
    private async Task<InventoryImportFolderResult> ImportFolderAsync(
        InventoryImportEntry entry,
        bool queueAnalysis,
        IProgress<IngestProgress>? fileProgress,
        CancellationToken cancellationToken)
    {
        var scan = await ingest.ScanAsync(entry.FolderPath, fileProgress, cancellationToken: cancellationToken);
        // This only counts as a failure when nothing at all could be read. A folder with some
        // readable items continues with those.
        if (scan.Items.Count == 0 && scan.UnreadablePaths.Count > 0)
        {
            // "Not there" and "unreadable" read differently in the failure listing.
            return new InventoryImportFolderResult(
                entry.FolderPath,
                null,
                0,
                0,
                0,
                $"'{entry.FolderPath}' could not be read.",
                0);
        }

        // Returning files are bin and purged items. They are reported separately and subtracted
        // from the skipped count further down.
        var returning = scan.InBinCount + scan.PurgedCount;
        if (scan.NewCount == 0)
        {
            // Nothing new: already in the catalogue, or in the bin. No shooting is created and
            // the folder is left untouched; the result still carries the bin count.
            return new InventoryImportFolderResult(
                entry.FolderPath,
                null,
                0,
                scan.KnownCount,
                0,
                null,
                returning);
        }

        // This is reached only when NewCount is above zero, so Items is not empty and Items[0]
        // exists.
        var production = await DetermineProductionDateAsync(scan, cancellationToken);
        var shooting = new Shooting
        {
            Title = entry.Title,
            ClientId = entry.ClientId,
            ProjectId = entry.ProjectId,
            ProductionDate = production,
            Kind = scan.Items.Any(item => item is { IsKnown: false, Returning: null }
                && item.File.MediaType == AssetMediaType.Photo)
                ? ShootingKind.Photo
                : ShootingKind.Video,
        };
        // The shooting is stored before the import runs, because the import files assets under its
        // Id.
        await shootings.AddAsync(shooting, cancellationToken);

        // The same fileProgress is passed to the import, so import phases report into the second
        // half of the folder's count.
        var result = await ingest.ImportAsync(scan, shooting.Id, moveSourceFiles: false, queueAnalysis, fileProgress, cancellationToken);

        // Announce each shooting the import filed into, or the created one when it reports none.
        foreach (var importedShootingId in result.ShootingIds.DefaultIfEmpty(shooting.Id))
        {
            await AnnounceAsync(importedShootingId);
        }

        // Sweep only when every file is safely filed: nothing failed, the run was not cancelled
        // and no media was skipped.
        var (deleted, reclaimed) = result.FailedCount == 0 && !result.Cancelled && scan.SkippedMediaCount == 0
            ? await SweepArtefactsAsync(entry, shooting.Id, ReturningPaths(scan), cancellationToken)
            : new VerifiedTransfer.SweepOutcome(0, 0);
        // Files removed by the sweep count as imported. Returning files are moved out of the
        // skipped count, since they are reported in their own field.
        return new InventoryImportFolderResult(
            entry.FolderPath,
            shooting.Id,
            result.ImportedCount + deleted,
            result.SkippedCount - returning,
            result.FailedCount,
            null,
            returning);
    }

    /// <summary>
    /// Announces one filed shooting to the catalogue, then queues its Lightroom looks.
    /// Best-effort per step: failures are logged, never raised.
    /// </summary>
    private async Task AnnounceAsync(Guid shootingId)
    {
        // Each step has its own try block, so a failed announcement still lets the looks be
        // queued.
        try
        {
            await ImportAnnouncement.AnnounceAsync(services, shootingId, logger);
        }
        catch (Exception exception)
        {
            LogAnnounceFailed(exception, shootingId);
        }

        // Resolved optionally, so a set-up without Lightroom still announces.
        if (services.GetService<ILightroomLooks>() is { } looks)
        {
            try
            {
                await looks.RenderInTurnAsync(shootingId);
            }
            catch (Exception exception)
            {
                LogLooksNotQueued(exception, shootingId);
            }
        }
    }

    /// <summary>
    /// Removes from a folder the files that are byte-identical to the ones filed into the
    /// shooting's library folder.
    /// </summary>
    /// <param name="entry">The folder being swept.</param>
    /// <param name="shootingId">The shooting the folder's files were imported into.</param>
    /// <param name="staysInPlace">
    /// Files that remain where they are; they count as present in the folder.
    /// </param>
    /// <param name="cancellationToken">The cancellation token.</param>
    private async Task<VerifiedTransfer.SweepOutcome> SweepArtefactsAsync(
        InventoryImportEntry entry,
        Guid shootingId,
        IReadOnlySet<string> staysInPlace,
        CancellationToken cancellationToken)
    {
        // The library folder the import filed the media into, so the sweep can verify each
        // source against the filed copy.
        var shootingAssets = await assets.QueryAsync(new AssetQuery { ShootingId = shootingId }, cancellationToken);
        // Without filed assets there is no library folder to verify against, so nothing is
        // deleted.
        if (shootingAssets.Count == 0)
        {
            return new VerifiedTransfer.SweepOutcome(0, 0);
        }

        var libraryRoot = await settings.GetValueAsync("LibraryRoot", cancellationToken)
            ?? IngestDefaults.DefaultLibraryRoot();
        var shootingFolder = LibraryPathBuilder.ShootingRelativeFolder(
            shootingAssets,
            new Shooting { Title = entry.Title });
        // The relative folder uses '/' separators, so it is converted before being combined with
        // the library root.
        var sourceShootingFolder = Path.Combine(libraryRoot, shootingFolder.Replace('/', Path.DirectorySeparatorChar));

        var removed = new List<string>();
        var verify = new VerifiedTransfer(hasher);
        try
        {
            // Media of a kind the import does not take in stays behind in the folder.
            var folderPaths = Directory.Exists(entry.FolderPath)
                ? Directory.EnumerateFiles(entry.FolderPath, "*", new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.None,
                })
                    .Where(path => MediaFileTypes.Classify(path) is { } kind && !IngestDefaults.ImportedMediaTypes.Contains(kind))
                    .Select(Path.GetFullPath)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase)
                : [];
            // What stays where it is counts as present too.
            folderPaths.UnionWith(staysInPlace);
            // folderPaths lists media types the import does not take in, plus the files that stay
            // in place. These count as present in the folder.
            return await verify.SweepAsync(
                entry.FolderPath,
                sourceShootingFolder,
                deleteSources: true,
                removed,
                cancellationToken,
                folderPaths,
                false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A sweep problem must not read as an import failure: the import itself succeeded.
            return new VerifiedTransfer.SweepOutcome(0, 0);
        }
    }

    /// <summary>
    /// Files sharing content with a returning item, together with their sidecars, are kept out of
    /// the sweep's deletions. Their content matches an item that returns from the bin rather than a
    /// freshly filed copy.
    /// </summary>
    private static HashSet<string> ReturningPaths(IngestScanResult scan)
    {
        // Every scanned file sharing content with a returning item, together with its sidecars.
        var returningHashes = scan.Items
            .Where(item => item.Returning is not null)
            .Select(item => item.ContentHash)
            .ToHashSet(StringComparer.Ordinal);
        // Full paths are compared case-insensitively so they match the folder enumeration in the
        // sweep.
        return scan.Items
            .Where(item => returningHashes.Contains(item.ContentHash))
            .SelectMany(item => MediaSidecars.WithSidecars(item.File.SourcePath))
            .Select(Path.GetFullPath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private async Task<DateTime?> DetermineProductionDateAsync(
        IngestScanResult scan,
        CancellationToken cancellationToken)
    {
        // The date comes from the first scanned item only. If capture metadata has no date, the
        // file's last write time is used, and null is used when the file is gone.
        var first = scan.Items[0].File;
        return (await captureMetadata.ExtractAsync(first.SourcePath, first.MediaType, cancellationToken)).DateTaken
            ?? (File.Exists(first.SourcePath) ? File.GetLastWriteTime(first.SourcePath) : null);
    }

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Shooting {ShootingId} could not be announced to the catalog after the stocktake.")]
    private partial void LogAnnounceFailed(Exception exception, Guid shootingId);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "The looks of shooting {ShootingId} could not be queued for Lightroom.")]
    private partial void LogLooksNotQueued(Exception exception, Guid shootingId);
}

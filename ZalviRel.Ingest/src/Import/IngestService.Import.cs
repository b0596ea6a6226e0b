using ZalviRel.Core.Catalog;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Scan;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Storage;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Ingest.Shootings;

namespace ZalviRel.Ingest.Import;

public sealed partial class IngestService
{
    /// <inheritdoc />
    public async Task<IngestResult> ImportAsync(IngestScanResult scan, Guid shootingId, bool moveSourceFiles = false, bool queueAnalysis = true, IProgress<IngestProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scan);
        using IDisposable? background = _foreground?.Begin();
        Shooting shooting = await _shootings.GetByIdAsync(shootingId, cancellationToken)
            ?? throw new InvalidOperationException($"Shooting '{shootingId}' does not exist.");
        string libraryRoot = await _settings.GetValueAsync("LibraryRoot", cancellationToken) ?? IngestDefaults.DefaultLibraryRoot();
        string folderPattern = await _settings.GetValueAsync("LibraryFolderPattern", cancellationToken) ?? "";
        string filePattern = await _settings.GetValueAsync("LibraryFileNamePattern", cancellationToken) ?? "";

        // Content the library already holds only brings its sidecars; content still in the bin
        // stays there.
        int sidecarsAdopted = await AdoptSidecarsForKnownAsync(scan, await _settings.GetLibraryRootsAsync(cancellationToken), moveSourceFiles, cancellationToken);
        List<IngestItemResult> results = [.. scan.Items
            .Where(item => item.IsKnown || item.Returning == ReturningKind.InBin)
            .Select(item => new IngestItemResult(item.File, IngestItemStatus.SkippedKnown, null!, null!))];
        List<IngestScanItem> incoming = [.. scan.Items.Where(item => !item.IsKnown && item.Returning != ReturningKind.InBin)];

        // Each kind of shooting holds one kind of media; the others go to the shooting's sibling.
        Dictionary<ShootingKind, Target> targets = [];
        long totalBytes = incoming.Sum(item => item.File.SizeBytes), doneBytes = 0;
        bool cancelled = false;
        List<AssetCopyRecord> landed = [];
        for (int index = 0; index < incoming.Count; index++)
        {
            IngestScanItem item = incoming[index];
            if (cancellationToken.IsCancellationRequested)
            {
                cancelled = true;
                break;
            }

            void Report(IngestPhase phase) =>
                progress?.Report(new IngestProgress(phase, index, incoming.Count, doneBytes, totalBytes, item.File.FileName));
            string? targetPath = null;
            bool moved = false;
            try
            {
                Target target = await TargetForAsync(shooting, item.File.MediaType);
                Report(IngestPhase.Copying);
                long before = doneBytes;
                targetPath = await ImportFileAsync(item, target.Folder, TargetFileName(item, target.Shooting, filePattern), target.MayRename,
                    new DelegateProgress<long>(bytes => doneBytes = before + bytes), Report, cancellationToken, _ => moved = true);
                doneBytes = before + item.File.SizeBytes;
                List<string> sidecars = CopySidecars(item.File.SourcePath, targetPath);

                Report(IngestPhase.Registering);
                Asset asset = await RegisterAssetAsync(item, targetPath, libraryRoot, target.Shooting.Id, cancellationToken);
                landed.Add(new AssetCopyRecord(asset.Id, item.File.SizeBytes));
                if (queueAnalysis)
                {
                    _analysis.Enqueue(asset.Id);
                }
                if (asset is Video)
                {
                    _proxies?.Enqueue(asset);
                }
                if (moveSourceFiles)
                {
                    foreach (string source in moved ? sidecars : [item.File.SourcePath, .. sidecars])
                    {
                        FileCleanup.TryDelete(source);
                    }
                }
                results.Add(new IngestItemResult(item.File, IngestItemStatus.Imported, targetPath, null!));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                UndoLanding(item, targetPath, moved);
                cancelled = true;
                break;
            }
            catch (Exception error)
            {
                UndoLanding(item, targetPath, moved);
                results.Add(new IngestItemResult(item.File, IngestItemStatus.Failed, targetPath!, error.Message));
            }
        }

        // What landed here is recorded as a copy in this installation's library, as a pull records it.
        if (_locations is not null && landed.Count > 0)
        {
            await _locations.RegisterCopiesAsync(AssetCopyKind.Library, HostIdentity.InstallationId, landed, DateTime.UtcNow, CancellationToken.None);
        }

        if (moveSourceFiles && !cancelled)
        {
            await DeleteProvenInCloudAsync([.. scan.Items.Where(item => item.IsKnown && File.Exists(item.File.SourcePath))], cancellationToken);
            DeleteEmptyDirectories(scan.SourceRoot, libraryRoot, await ZalviRel.Ingest.Folders.OwnDirectories.LoadAsync(_settings, cancellationToken));
        }
        progress?.Report(new IngestProgress(IngestPhase.Completed, incoming.Count, incoming.Count, doneBytes, totalBytes, null!));
        return new IngestResult
        {
            Items = results,
            Cancelled = cancelled,
            SidecarsAdopted = sidecarsAdopted,
            ShootingIds = [.. targets.Values.Select(target => target.Shooting.Id).Distinct()]
        };

        async Task<Target> TargetForAsync(Shooting chosen, AssetMediaType mediaType)
        {
            ShootingKind kind = ShootingSiblings.KindFor(chosen.Kind, mediaType);
            if (!targets.TryGetValue(kind, out Target? target))
            {
                Shooting into = await ShootingSiblings.EnsureAsync(_shootings, chosen, kind, cancellationToken);
                string folder = Path.Combine(libraryRoot, LibraryNaming.ShootingFolder(
                    await _assets.QueryAsync(new AssetQuery { ShootingId = into.Id }, cancellationToken), into, folderPattern)
                    .Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(folder);
                targets[kind] = target = new Target(into, folder, moveSourceFiles && SharesVolume(scan.SourceRoot, folder));
            }
            return target;
        }
    }

    /// <inheritdoc />
    public async Task<IngestResult> CopyOfflineAsync(IngestScanResult scan, IProgress<IngestProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scan);
        using IDisposable? background = _foreground?.Begin();
        string libraryRoot = await _settings.GetValueAsync("LibraryRoot", cancellationToken) ?? IngestDefaults.DefaultLibraryRoot();
        string batch = OfflineFolder.NewBatch(libraryRoot, DateTime.Now);
        Directory.CreateDirectory(batch);

        // Nothing enters the catalog: the new files are copied into a batch folder as they are named.
        List<IngestScanItem> incoming = [.. scan.Items.Where(item => !item.IsKnown)];
        List<IngestItemResult> results = [];
        bool cancelled = false;
        for (int index = 0; index < incoming.Count; index++)
        {
            IngestScanItem item = incoming[index];
            progress?.Report(new IngestProgress(IngestPhase.Copying, index, incoming.Count, 0, scan.NewBytes, item.File.FileName));
            try
            {
                string targetPath = await ImportFileAsync(item, batch, item.File.FileName, false, null, _ => { }, cancellationToken);
                CopySidecars(item.File.SourcePath, targetPath);
                results.Add(new IngestItemResult(item.File, IngestItemStatus.Imported, targetPath, null!));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                cancelled = true;
                break;
            }
            catch (Exception error)
            {
                results.Add(new IngestItemResult(item.File, IngestItemStatus.Failed, null!, error.Message));
            }
        }

        progress?.Report(new IngestProgress(IngestPhase.Completed, incoming.Count, incoming.Count, scan.NewBytes, scan.NewBytes, null!));
        return new IngestResult { Items = results, Cancelled = cancelled };
    }

    /// <summary>A file that landed but could not be registered goes back where it came from.</summary>
    private static void UndoLanding(IngestScanItem item, string? targetPath, bool moved)
    {
        if (targetPath is null)
        {
            return;
        }
        if (moved)
        {
            TryMoveBack(targetPath, item.File.SourcePath);
        }
        else
        {
            FileCleanup.TryDelete(targetPath);
        }
    }
}

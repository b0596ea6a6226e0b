using ZalviRel.Core.Catalog;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Storage.GoogleDrive;
using ZalviRel.Core.Storage.Transfer;
using ZalviRel.Interfaces.Archive;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Storage.GoogleDrive;
using ZalviRel.Interfaces.Work;
using ZalviRel.Storage.Transfer;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Storage.GoogleDrive;

/// <summary>
/// Backs up one shooting to Google Drive, into its date-and-title folder under the Drive root: the
/// originals, or the exported (edited) files into its Exports subfolder. A file whose content hash the
/// folder already holds is skipped; the originals on Drive are booked as Google Drive copies.
/// </summary>
public sealed partial class GoogleDriveBackupService(
    IGoogleDriveStorage drive, IShootingRepository shootings, IAssetRepository assets,
    IAssetLocationRepository locations, ISettingsRepository settings, IContentHasher hasher,
    IArchiveDriveScanner archiveDrives, ILogger<GoogleDriveBackupService> logger,
    IBackgroundActivity? activity = null) : IGoogleDriveBackupService
{
    public async Task<GoogleDriveBackupResult> BackupShootingAsync(Guid shootingId, GoogleDriveBackupScope scope,
        IProgress<ShootingTransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var shooting = await shootings.GetByIdAsync(shootingId, cancellationToken)
            ?? throw new InvalidOperationException($"Shooting '{shootingId}' does not exist.");
        var live = (await assets.QueryAsync(new AssetQuery { ShootingId = shootingId }, cancellationToken))
            .Where(asset => asset.TrashedAt is null).ToList();
        var libraryRoots = await settings.GetLibraryRootsAsync(cancellationToken);
        var workingRoot = await settings.GetValueAsync("WorkingRoot", cancellationToken);
        var connected = await AssetLocations.ConnectedDrivesAsync(live, archiveDrives, cancellationToken);
        var exports = scope == GoogleDriveBackupScope.Exports;
        // Originals are the assets' own files under their content hash; exports are the edited files
        // the assets point at, hashed as they are now.
        var files = exports
            ? live.Where(asset => asset.EditedRelativePath is not null)
                .Select(asset => (asset.Id, Path: (string?)LibraryRoots.Combine(libraryRoots, asset.EditedRelativePath!), Hash: (string?)null)).ToList()
            : live.Select(asset => (asset.Id, Path: AssetLocations.Resolve(asset, connected, libraryRoots, workingRoot), Hash: (string?)asset.ContentHash)).ToList();
        var folderId = await drive.EnsureFolderAsync(GoogleDriveDefaults.ShootingFolderName(shooting.ProductionDate, shooting.Title)
            + (exports ? "/Exports" : string.Empty), cancellationToken);
        var held = await drive.ListByContentHashAsync(folderId, cancellationToken);

        var job = activity?.Start(BackgroundJobKind.Backup, shooting.Title) ?? Guid.Empty;
        var (uploaded, skipped, bytes, cancelled, startedAt) = (0, 0, 0L, false, DateTime.UtcNow);
        var failed = new List<ShootingTransferFailure>();
        var booked = new List<AssetCopyRecord>();
        foreach (var (assetId, path, knownHash) in files)
        {
            var name = Path.GetFileName(path) ?? assetId.ToString();
            progress?.Report(new ShootingTransferProgress(ShootingTransferPhase.Uploading, uploaded + skipped + failed.Count, files.Count, bytes, 0, name));
            activity?.Report(job, uploaded + skipped + failed.Count, files.Count, name);
            try
            {
                if (path is null || !File.Exists(path))
                {
                    // A file missing here fails without a message, the transfers' sign for a vanished file.
                    failed.Add(new ShootingTransferFailure(name, null));
                    continue;
                }
                var hash = knownHash ?? await hasher.ComputeHashAsync(path, cancellationToken: cancellationToken);
                var file = held.TryGetValue(hash, out var present) ? present
                    : await drive.UploadFileAsync(folderId, path, name, hash, new DelegateProgress<long>(sent => bytes += sent), cancellationToken);
                if (present is null) uploaded++; else skipped++;
                if (!exports) booked.Add(new AssetCopyRecord(assetId, file.SizeBytes));
            }
            catch (OperationCanceledException) { cancelled = true; break; }
            catch (Exception exception)
            {
                LogFileFailed(name, exception);
                failed.Add(new ShootingTransferFailure(name, exception.Message));
            }
        }

        await locations.RegisterCopiesAsync(AssetCopyKind.GoogleDrive, Guid.Empty, booked, startedAt, CancellationToken.None);
        progress?.Report(new ShootingTransferProgress(ShootingTransferPhase.Completed, uploaded + skipped + failed.Count, files.Count, bytes, bytes, null));
        activity?.Finish(job, cancelled || failed.Count == 0 ? null : "backup.incomplete");
        return new GoogleDriveBackupResult(uploaded, skipped, failed, bytes, cancelled);
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not back up {File} to Google Drive.")]
    private partial void LogFileFailed(string file, Exception exception);
}

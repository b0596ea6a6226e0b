using ZalviRel.Core.Configuration;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Storage;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Storage;
using ZalviRel.Interfaces.Storage.Backup;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Ingest.Maintenance;

/// <summary>
/// Throws assets away together, and releases the local copies kept for them in the same
/// step. A local copy is only a duplicate of a footage file the shooting still owns — for
/// a finalised photograph it is the shooting's own file — so once none of its files on any
/// storage still needs it, it is deleted from the device and booked as released. Every
/// shooting that lost photographs is queued for the backup, when the automatic backup is
/// on, so the bin and the bucket agree after the throw.
/// </summary>
public sealed partial class AssetTrashService(
    IAssetBinRepository bin,
    IAssetRepository catalog,
    IAssetLocationRepository locations,
    ILocalCopyService copies,
    ISettingsRepository settings,
    ILogger<AssetTrashService> logger,
    IBackupQueue? queue = null) : IAssetTrashService
{
    /// <summary>
    /// Returns how many assets were thrown away; ids that resolve to no asset give 0 without touching
    /// anything.
    /// </summary>
    public async Task<int> TrashAsync(
        IReadOnlyCollection<Guid> assetIds,
        CancellationToken cancellationToken = default)
    {
        var assets = await catalog.GetByIdsAsync(assetIds, cancellationToken);
        if (assets.Count == 0)
            return 0;

        // Resolve the destinations before anything is thrown away: once the files are
        // gone the shooting folder no longer resolves from its photographs. A
        // destination that cannot be read still gets queued by its identifier; only a
        // local copy, which needs the folders to decide whether the file is the
        // shooting's own, has to give up on that shooting.
        var neededOnDevice = new HashSet<Guid>(assets.Select(asset => asset.ShootingId!.Value));
        // Left null when the settings cannot be read, which skips every release and booking step
        // below while the throw itself still goes ahead.
        IReadOnlyList<string>? roots = null;
        try
        {
            roots = await settings.GetLibraryRootsAsync(cancellationToken);
        }
        catch (Exception exception)
        {
            LogSettingsNotRead(exception);
        }

        // Past this point the throw has happened, and nothing below undoes it.
        var affected = await bin.TrashAsync(assetIds, cancellationToken);

        if (queue is not null)
        {
            var backup = false;
            try
            {
                backup = RemoteStorageDefaults.IsAutoBackupEnabled(
                    await settings.GetValueAsync(RemoteStorageDefaults.AutoBackupSettingKey, cancellationToken));
            }
            catch (Exception exception)
            {
                LogSettingsNotRead(exception);
            }

            // Without the automatic backup no shooting is queued.
            if (backup)
            {
                foreach (var shootingId in affected.Select(asset => asset.ShootingId).OfType<Guid>().Distinct())
                    queue.Enqueue(shootingId);
            }
        }

        // Returning here without roots leaves any local copies unreleased and unbooked.
        if (roots is null)
            return affected.Count;

        var candidates = assets
            .Where(asset => asset.StorageLocation == StorageLocation.Home && asset.RelativePath is not null)
            .Select(asset => (asset.Id, Path: LibraryRoots.Combine(roots!, asset.RelativePath!)))
            .ToArray();

        // Any result other than Released leaves that shooting's copies exactly as they were.
        foreach (var shootingId in neededOnDevice)
        {
            try
            {
                if ((await copies.ReleaseWhileEditingAsync(shootingId, [.. candidates.Select(candidate => candidate.Id)], cancellationToken))
                    .Status != LocalCopyReleaseStatus.Released)
                {
                    continue;
                }

                // Every asset of the shooting is booked off this device, not only the candidates.
                await locations.RemoveCopiesAsync(AssetCopyKind.Library, HostIdentity.InstallationId,
                    [.. assets.Where(asset => asset.ShootingId == shootingId).Select(asset => asset.Id)], cancellationToken);
            }
            catch (Exception exception)
            {
                // Cleaning up the device must never undo a throw away that has
                // already happened.
                LogReleaseFailed(shootingId, exception);
            }
        }

        // The local copies stay the origin of every file, so a photograph that is
        // still on this device must not hide in its storage location once the
        // originals on another destination are gone: while its file sits in the
        // shooting folder, the copy is registered again.
        foreach (var (assetId, path) in assets.Where(asset => asset.RelativePath is not null).Select(asset =>
                     (asset.Id, Path: LibraryRoots.Combine(roots!, asset.RelativePath!))))
        {
            // Every thrown asset with a stored path is looked at here, including ones not on local
            // media; only files still on disk are booked again.
            try
            {
                if (!File.Exists(path))
                    continue;

                var record = new AssetCopyRecord(assetId, new FileInfo(path).Length, null);
                await locations.RegisterCopiesAsync(AssetCopyKind.Library, HostIdentity.InstallationId,
                    new[] { record }, DateTime.UtcNow, cancellationToken);
            }
            catch (Exception exception)
            {
                // The files are thrown away by now; a copy that is charged by
                // size but not booked cannot be aged out and is found again by
                // the next build.
                LogCopiesNotBooked(assets.First(asset => asset.Id == assetId).ShootingId!.Value, exception);
            }
        }

        return affected.Count;
    }

    /// <summary>
    /// This one message is logged for failures reading either the library roots or the backup
    /// setting.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "The backup setting or the library folders could not be read after throwing photographs away; without the setting no push is queued, and without the folders nothing is released or booked as a copy.")]
    private partial void LogSettingsNotRead(Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The originals of the photographs thrown away from shooting {ShootingId} could not be released.")]
    private partial void LogReleaseFailed(Guid shootingId, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The photographs thrown away from shooting {ShootingId} that stay on this device could not be booked as its copies.")]
    private partial void LogCopiesNotBooked(Guid shootingId, Exception exception);
}

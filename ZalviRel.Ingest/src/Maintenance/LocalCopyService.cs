using System.Collections.Concurrent;
using System.Text.Json;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Storage;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Core.Storage.Transfer;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Repositories.Hosts;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Storage;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Ingest.Maintenance;

/// <summary>Frees and restores Folders on the local device while keeping their catalog entries.</summary>
public sealed partial class LocalCopyService : ILocalCopyService
{
    /// <summary>
    /// These names are matched case-insensitively, so "thumbs.db" and "Thumbs.db" count as the same
    /// entry.
    /// </summary>
    private static readonly HashSet<string> SystemFileNames =
        new(new[] { ".DS_Store", "Thumbs.db", "desktop.ini" }, StringComparer.OrdinalIgnoreCase);

    private IAssetRepository _assets;
    private IAssetHashRepository _hashIndex;
    private IAssetLocationRepository _locations;
    private IShootingRepository _shootings;
    private ISettingsRepository _settings;
    private IRemoteStorage _storage;
    private IShootingTransferService _transfers;
    private IHostInventoryRepository _hostInventory;
    private IContentHasher _hasher;
    private ILogger<LocalCopyService> _logger;

    /// <summary>Initializes a new instance of the <see cref="LocalCopyService"/> class.</summary>
    /// <param name="assets">Catalog of assets.</param>
    /// <param name="hashIndex">Index mapping content hashes to paths.</param>
    /// <param name="locations">Hosts owning each copy.</param>
    /// <param name="shootings">Catalog of shootings.</param>
    /// <param name="settings">Library roots that locate the source files.</param>
    /// <param name="storage">Remote destination holding the Assets.</param>
    /// <param name="transfers">Service moving a Shooting between hosts.</param>
    /// <param name="hostInventory">Device recorded as holding the local copy after a restore.</param>
    /// <param name="hasher">Hashing used to verify a leftover file is removed only when it is the stored object.</param>
    /// <param name="logger">Logger.</param>
    public LocalCopyService(IAssetRepository assets, IAssetHashRepository hashIndex, IAssetLocationRepository locations,
        IShootingRepository shootings, ISettingsRepository settings, IRemoteStorage storage,
        IShootingTransferService transfers, IHostInventoryRepository hostInventory, IContentHasher hasher, ILogger<LocalCopyService> logger)
    {
        _assets = assets;
        _hashIndex = hashIndex;
        _locations = locations;
        _shootings = shootings;
        _settings = settings;
        _storage = storage;
        _transfers = transfers;
        _hostInventory = hostInventory;
        _hasher = hasher;
        _logger = logger;
    }

    /// <summary>Deletes every local file of a Folder that the catalog can restore from storage.</summary>
    /// <param name="shootingId">Shooting owning the Folder.</param>
    /// <param name="cancellationToken">Token to abort the operation.</param>
    /// <returns>Number of files removed and disk space recovered.</returns>
    public Task<LocalCopyReleaseResult> ReleaseAsync(Guid shootingId, CancellationToken cancellationToken = default) => ReleaseAsync(shootingId, null, cancellationToken);

    /// <summary>Releases the local copy of the given Assets of a shooting.</summary>
    /// <param name="shootingId">Shooting owning the Folder.</param>
    /// <param name="assetIds">Assets whose local copy is released.</param>
    /// <param name="cancellationToken">Token to abort the operation.</param>
    /// <returns>Number of files removed and disk space recovered.</returns>
    public Task<LocalCopyReleaseResult> ReleaseWhileEditingAsync(Guid shootingId, IReadOnlyCollection<Guid> assetIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(assetIds);
        // The ids are copied into a set, which drops duplicates and gives constant-time lookups. A
        // null collection throws before any work starts.
        return ReleaseAsync(shootingId, assetIds.ToHashSet(), cancellationToken);
    }

    /// <summary>Pulls back the files of a shooting whose local copy is missing.</summary>
    /// <param name="shootingId">Shooting owning the Folder.</param>
    /// <param name="includeArchived">Also retrieve the archived files.</param>
    /// <param name="progress">Progress updated while the files come back.</param>
    /// <param name="cancellationToken">Token to abort the pull.</param>
    /// <returns>Result of the pull.</returns>
    public async Task<ShootingTransferResult> RestoreAsync(Guid shootingId, bool includeArchived = false,
        IProgress<ShootingTransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var result = await _transfers.PullAsync(shootingId, includeArchived, progress, cancellationToken);
        // The device is recorded as holding the shooting only when at least one file came back. A
        // pull that moved nothing leaves the inventory as it was.
        if (result.Transferred > 0)
            await _hostInventory.SetPresenceAsync(HostIdentity.InstallationId, HostIdentity.InstallationName,
                shootingId, CancellationToken.None);
        // A cancelled pull returns its partial result at once. No release is attempted on a
        // shooting whose files may be half restored.
        if (result.Cancelled || cancellationToken.IsCancellationRequested)
            return result;
        var all = await _assets.QueryAsync(new AssetQuery { ShootingId = shootingId }, cancellationToken);
        var trashed = all.Where(asset => asset.Retention == AssetRetention.Discarded && asset.RelativePath is not null)
            .Select(asset => asset.Id).ToHashSet();
        // The release runs only when at least one asset matched, so a shooting with no candidates
        // makes no second catalog pass.
        if (trashed.Count > 0)
            try
            {
                // The release result is discarded. RestoreAsync always reports the pull's result,
                // whether this release succeeds or fails.
                await ReleaseAsync(shootingId, trashed, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                LogTrashedReleaseFailed(shootingId, exception);
            }
        return result;
    }

    /// <summary>
    /// Removes the local files of a shooting, or of the given Assets of it, once each one is verified
    /// in remote storage: its content hash is the one the manifest names and the bucket holds the
    /// object at the file's size. Nothing is removed unless every file is verified. The whole
    /// shooting is refused while it is open for editing; the given Assets are released whatever
    /// the lock. An archived shooting has no local copy to release.
    /// </summary>
    private async Task<LocalCopyReleaseResult> ReleaseAsync(Guid shootingId, IReadOnlySet<Guid>? assetIds,
        CancellationToken cancellationToken)
    {
        var shooting = await _shootings.GetByIdAsync(shootingId, cancellationToken)
            ?? throw new InvalidOperationException($"Shooting '{shootingId}' does not exist.");
        if (shooting.State == ShootingState.Archived)
            return new(LocalCopyReleaseStatus.NothingToRelease, 0, 0);
        if (assetIds is null && shooting.EditingLockOwner is not null)
            return new(LocalCopyReleaseStatus.InUse, 0, 0);
        if (await _storage.GetSettingsAsync(cancellationToken) is not { IsConfigured: true })
            return new(LocalCopyReleaseStatus.NoRemoteStorage, 0, 0);

        var roots = await _settings.GetLibraryRootsAsync(cancellationToken);
        var local = (await _assets.QueryAsync(new AssetQuery { ShootingId = shootingId }, cancellationToken))
            .Where(asset => asset.StorageLocation == StorageLocation.Home && asset.RelativePath is not null
                && (assetIds is null || assetIds.Contains(asset.Id)))
            .Select(asset => (Asset: asset, Path: LibraryRoots.Combine(roots, asset.RelativePath!)))
            .Where(file => File.Exists(file.Path))
            .ToList();
        if (local.Count == 0)
            return new(LocalCopyReleaseStatus.NothingToRelease, 0, 0);

        // The media and their sidecars, each with the hash it has on this device.
        var manifest = await ReadManifestAsync(shootingId, cancellationToken);
        var entries = manifest?.Assets.ToDictionary(entry => entry.ContentHash, StringComparer.Ordinal) ?? [];
        var files = new List<(Asset Asset, string Path, string Hash, bool IsMedia)>();
        foreach (var (asset, path) in local)
        {
            files.Add((asset, path, await _hasher.ComputeHashAsync(path, cancellationToken: cancellationToken), true));
            foreach (var sidecar in MediaSidecars.FindAll(path))
                files.Add((asset, sidecar, await _hasher.ComputeHashAsync(sidecar, cancellationToken: cancellationToken), false));
        }
        var stored = await _storage.GetSizesAsync(
            [.. files.Select(file => RemoteStorageDefaults.ObjectKey(file.Hash)).Distinct(StringComparer.Ordinal)], cancellationToken);
        bool Verified((Asset Asset, string Path, string Hash, bool IsMedia) file) =>
            entries.TryGetValue(file.Asset.ContentHash, out var entry)
            && file.Hash == (file.IsMedia ? entry.ContentHash : entry.SidecarContentHash)
            && stored.TryGetValue(RemoteStorageDefaults.ObjectKey(file.Hash), out var size)
            && size == new FileInfo(file.Path).Length;

        // A media file the remote side does not hold keeps the whole local copy; a sidecar it does
        // not hold only stays itself.
        var unsaved = files.Where(file => file.IsMedia && !Verified(file)).ToList();
        if (unsaved.Count > 0)
            return new(LocalCopyReleaseStatus.NotFullyBackedUp, 0, unsaved.Sum(file => new FileInfo(file.Path).Length));

        var deleted = 0;
        var freed = 0L;
        foreach (var file in files.Where(Verified))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var length = new FileInfo(file.Path).Length;
            File.Delete(file.Path);
            deleted++;
            freed += length;
        }
        await _locations.RemoveCopiesAsync(AssetCopyKind.Library, HostIdentity.InstallationId,
            [.. local.Select(file => file.Asset.Id)], CancellationToken.None);

        if (assetIds is null)
        {
            await _hostInventory.RemovePresenceAsync(HostIdentity.InstallationId, shootingId, CancellationToken.None);
            // A video shoot's folder goes with its clips: what the push carried beside them is as
            // safe in the bucket as they are.
            if (shooting.Kind == ShootingKind.Video && LibraryPathBuilder.AnchorFolder([.. local.Select(file => file.Asset)]) is { Length: > 0 })
                try
                {
                    var folder = await ReleaseFolderAsync(shootingId, Path.GetDirectoryName(local[0].Path)!, manifest!, cancellationToken);
                    deleted += folder.Deleted;
                    freed += folder.Freed;
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    LogFolderNotReleased(shootingId, exception);
                }
        }
        return new(LocalCopyReleaseStatus.Released, deleted, freed);
    }

    /// <summary>
    /// Removes the files left in a video shoot's folder that the manifest carries and the bucket
    /// holds at their size, and the folder itself once nothing else is in it. A folder that holds
    /// another shooting's files is left as it is.
    /// </summary>
    private async Task<FolderRelease> ReleaseFolderAsync(Guid shootingId, string folder, ShootingManifest manifest,
        CancellationToken cancellationToken)
    {
        var hashes = new Dictionary<string, string>();
        foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                     .Where(file => !SystemFileNames.Contains(Path.GetFileName(file))))
            hashes[file] = await _hasher.ComputeHashAsync(file, cancellationToken: cancellationToken);

        var known = await _hashIndex.GetKnownLocationsAsync([.. hashes.Values.Distinct(StringComparer.Ordinal)], cancellationToken);
        if (known.Any(location => location.ShootingId is { } owner && owner != shootingId))
        {
            LogForeignAssetsInFolder(folder);
            return new(0, 0, true);
        }

        var carried = manifest.Artefacts.Select(artefact => artefact.ContentHash)
            .Concat(manifest.Assets.Select(entry => entry.ContentHash))
            .Concat(manifest.Assets.Select(entry => entry.SidecarContentHash).OfType<string>())
            .ToHashSet(StringComparer.Ordinal);
        var stored = await _storage.GetSizesAsync(
            [.. hashes.Values.Distinct(StringComparer.Ordinal).Select(RemoteStorageDefaults.ObjectKey)], cancellationToken);
        var deleted = 0;
        var freed = 0L;
        var kept = false;
        foreach (var (file, hash) in hashes)
        {
            var length = new FileInfo(file).Length;
            if (!carried.Contains(hash) || !stored.TryGetValue(RemoteStorageDefaults.ObjectKey(hash), out var size) || size != length)
            {
                kept = true;
                continue;
            }
            File.Delete(file);
            deleted++;
            freed += length;
        }
        // The system files alone never keep a folder.
        if (!kept)
            Directory.Delete(folder, recursive: true);
        return new(deleted, freed, kept);
    }

    private async Task<ShootingManifest?> ReadManifestAsync(Guid shootingId, CancellationToken cancellationToken)
    {
        // The manifest is read from remote storage under the shooting's key. A null text means
        // there is no manifest, and this method returns null.
        var text = await _storage.ReadTextAsync(RemoteStorageDefaults.ShootingManifestKey(shootingId),
            cancellationToken);
        if (text is null)
            return null;
        try
        {
            return JsonSerializer.Deserialize<ShootingManifest>(text, ShootingManifest.Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Logged as a warning rather than thrown, so the files already freed stay freed while the rest
    /// of the folder remains local.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "The rest of video shoot {ShootingId}'s folder was not released; it stays on this device.")]
    private partial void LogFolderNotReleased(Guid shootingId, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The originals of the trashed photographs of shooting {ShootingId} could not be released after the pull.")]
    private partial void LogTrashedReleaseFailed(Guid shootingId, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The folder {Folder} holds another shooting's files; nothing but the clips was released from it.")]
    private partial void LogForeignAssetsInFolder(string folder);

    /// <summary>
    /// Deleted counts the files removed and Freed counts their bytes. Kept marks a folder that was
    /// left on the device.
    /// </summary>
    private sealed record FolderRelease(int Deleted, long Freed, bool Kept);
}

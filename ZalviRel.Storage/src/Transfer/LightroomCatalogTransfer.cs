using System.Globalization;
using System.Text.Json;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Editing.Lightroom;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Storage;
using ZalviRel.Core.Storage.LightroomCatalog;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Core.Storage.Transfer;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Storage;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Storage.Transfer;

/// <summary>
/// Carries a shooting's Lightroom catalog to and from the cloud storage, so that it can be edited on another host.
/// </summary>
public sealed partial class LightroomCatalogTransfer : ILightroomCatalogTransfer
{
    private readonly IRemoteStorage storage;
    private readonly IShootingRepository shootings;
    private readonly TransferPrimitives primitives;
    private readonly ILogger logger;

    /// <summary>The hashing, verifying and catalogue primitives — shared with the shooting transfer.</summary>
    internal TransferPrimitives Primitives => primitives;

    /// <summary>Creates the catalog transfer over the given storage, shooting repository and hasher.</summary>
    public LightroomCatalogTransfer(IRemoteStorage storage, IShootingRepository shootings, IContentHasher hasher, ILogger logger)
        : this(storage, shootings, new TransferPrimitives(storage, hasher, logger), logger)
    {
    }

    internal LightroomCatalogTransfer(IRemoteStorage storage, IShootingRepository shootings, TransferPrimitives primitives, ILogger logger)
    {
        this.storage = storage;
        this.shootings = shootings;
        this.primitives = primitives;
        this.logger = logger;
    }

    /// <inheritdoc />
    public async Task<LightroomCatalogPushResult> PushLightroomCatalogAsync(Guid shootingId, IReadOnlyList<LightroomCatalogUpload> files, bool complete, string? expectedCloudHash, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(files);

        // Without configured storage, nothing is read or uploaded.
        if (!(await storage.GetSettingsAsync(cancellationToken).ConfigureAwait(false)).IsConfigured)
        {
            return new LightroomCatalogPushResult(LightroomCatalogPushStatus.NotConfigured, null, Array.Empty<ShootingTransferFailure>());
        }

        string key = RemoteStorageDefaults.ShootingManifestKey(shootingId);
        ShootingManifest? currentManifest = await primitives.TryReadManifestAsync(key, cancellationToken).ConfigureAwait(false);

        if (currentManifest is null)
        {
            return new LightroomCatalogPushResult(LightroomCatalogPushStatus.NoManifest, null, Array.Empty<ShootingTransferFailure>());
        }

        string? currentHash = CatalogHashOf(currentManifest);

        // A null hash means the cloud copy has no catalog yet, so any push is accepted. Otherwise
        // the caller must name the hash it last saw, or the push is refused as Conflict.
        if (currentHash is not null && currentHash != expectedCloudHash)
        {
            return new LightroomCatalogPushResult(LightroomCatalogPushStatus.Conflict, null, Array.Empty<ShootingTransferFailure>());
        }

        // This is taken before the upload starts, so the backup stamp marks when the push began,
        // not when it finished.
        DateTime changedAt = DateTime.UtcNow;
        List<ShootingTransferFailure> failures = new();
        List<ShootingManifestArtefact> entries = await primitives.UploadFilesAsync(
            files.Select(static file => (file.RelativePath, file.SourcePath)).ToList(),
            failures,
            new Lock(),
            cancellationToken).ConfigureAwait(false);

        // Any single failed file aborts before the manifest is touched. Uploaded content may then
        // exist in storage without a manifest entry referring to it.
        if (failures.Count > 0)
        {
            return new LightroomCatalogPushResult(LightroomCatalogPushStatus.Failed, null, failures);
        }

        // The manifest is read again after the upload because another host may have pushed a
        // catalog meanwhile. The comparison with expectedCloudHash is repeated here so that push
        // is not overwritten.
        ShootingManifest? refreshed = await primitives.TryReadManifestAsync(key, cancellationToken).ConfigureAwait(false);

        if (refreshed is null)
        {
            // Another client deleted the shooting's manifest while the catalog was being written.
            return new LightroomCatalogPushResult(LightroomCatalogPushStatus.NoManifest, null, Array.Empty<ShootingTransferFailure>());
        }

        string? refreshedHash = CatalogHashOf(refreshed);

        if (refreshedHash is not null && refreshedHash != expectedCloudHash)
        {
            return new LightroomCatalogPushResult(LightroomCatalogPushStatus.Conflict, null, Array.Empty<ShootingTransferFailure>());
        }

        Shooting? shooting = await shootings.GetByIdAsync(shootingId, cancellationToken).ConfigureAwait(false);

        if (shooting?.EditingLockOwner is not null
            && shooting.EditingLockHostId != HostIdentity.Id)
        {
            // A user on another host has taken the editing lock while this upload was running,
            // so the manifest must stay sealed against a restore of the old catalog.
            return new LightroomCatalogPushResult(LightroomCatalogPushStatus.Conflict, null, Array.Empty<ShootingTransferFailure>());
        }

        // A complete push owns the whole Lightroom folder. A partial push owns only the catalog
        // file, so other folder entries from earlier pushes stay listed.
        bool Pushed(string path) => complete ? LightroomCatalogFolder.Contains(path) : LightroomCatalogFolder.IsCatalog(path);

        // This is built on the refreshed manifest, not the first one, so entries written by others
        // during the upload survive.
        ShootingManifest updated = refreshed with
        {
            // A complete push replaces every entry of the Lightroom folder, any other push only
            // the catalog's; every other entry keeps the one of the refreshed manifest.
            Artefacts = [
                ..refreshed.Artefacts.Where(entry => !Pushed(entry.RelativePath)),
                ..entries
            ],
            PushedAtUtc = DateTime.UtcNow
        };

        await storage.WriteTextAsync(key, JsonSerializer.Serialize(updated, TransferPrimitives.ManifestJson), cancellationToken).ConfigureAwait(false);

        // The manifest is already written at this point, so failing to stamp the shooting is only
        // logged and the push still counts as succeeded. Cancellation is the exception and
        // propagates.
        try
        {
            await shootings.SetLightroomBackedUpAsync(shootingId, changedAt, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            LogLightroomBackupNotStamped(shootingId, exception);
        }

        // The returned hash becomes the caller's expectedCloudHash for the next push. It is null
        // when no uploaded file is the catalog itself.
        return new LightroomCatalogPushResult(LightroomCatalogPushStatus.Pushed, entries.FirstOrDefault(static entry => LightroomCatalogFolder.IsCatalog(entry.RelativePath))?.ContentHash, Array.Empty<ShootingTransferFailure>());
    }

    private static string? CatalogHashOf(ShootingManifest manifest) =>
        manifest.Artefacts.FirstOrDefault(static entry => LightroomCatalogFolder.IsCatalog(entry.RelativePath))?.ContentHash;

    /// <inheritdoc />
    public async Task<LightroomCatalogRestoreResult> RestoreLightroomCatalogAsync(Guid shootingId, string shootingFolder, LightroomCatalogRestoreMode mode, CancellationToken cancellationToken = default)
    {
        if (!(await storage.GetSettingsAsync(cancellationToken).ConfigureAwait(false)).IsConfigured)
        {
            return new LightroomCatalogRestoreResult(LightroomCatalogRestoreStatus.NotInCloud);
        }

        ShootingManifest? manifest = await primitives.TryReadManifestAsync(RemoteStorageDefaults.ShootingManifestKey(shootingId), cancellationToken).ConfigureAwait(false);
        List<ShootingManifestArtefact> travelling = manifest?.Artefacts
            .Where(static entry => LightroomCatalogFolder.Travels(entry.RelativePath))
            .ToList() ?? new List<ShootingManifestArtefact>();
        ShootingManifestArtefact? catalog = travelling.FirstOrDefault(static entry => LightroomCatalogFolder.IsCatalog(entry.RelativePath));

        if (catalog is null)
        {
            return new LightroomCatalogRestoreResult(LightroomCatalogRestoreStatus.NotInCloud);
        }

        foreach (ShootingManifestArtefact entry in travelling)
        {
            // Every path is checked before anything is written, so a bad entry aborts the restore
            // with nothing on disk changed.
            TransferPrimitives.EnsureInsideShootingFolder(shootingId, entry.RelativePath);
        }

        Shooting? current = await shootings.GetByIdAsync(shootingId, cancellationToken).ConfigureAwait(false);
        DateTime? cloudChangedAt = current?.LightroomBackedUpAt;
        string lightroom = Path.Combine(shootingFolder, "Lightroom");
        string? local = LightroomCatalogFolder.Find(shootingFolder);
        // This time is reported in every result and is compared against the sync baseline to
        // detect local edits.
        DateTime? localChangedAt = local is null ? null : LightroomCatalogSync.ChangedAt(local);

        if (local is not null)
        {
            // A catalog that is being edited is never pulled over.
            if (LightroomCatalogFolder.IsOpen(shootingFolder))
            {
                return new LightroomCatalogRestoreResult(LightroomCatalogRestoreStatus.Open, cloudChangedAt, localChangedAt);
            }

            LightroomCatalogSync? sync = LightroomCatalogSync.Read(shootingFolder);
            // Without a sync record both sides count as new, which sends an existing local catalog
            // into the KeepLocal or TakeCloud handling.
            bool cloudIsNew = sync is null || sync.CloudHash != catalog.ContentHash;
            bool localIsNew = sync is null || localChangedAt > sync.LocalChangedAt;

            if (!cloudIsNew && !localIsNew)
            {
                return new LightroomCatalogRestoreResult(LightroomCatalogRestoreStatus.UpToDate, cloudChangedAt, localChangedAt);
            }

            // With KeepLocal, a cloud change alone falls through to a normal restore; only a
            // change on both sides is skipped.
            if (mode is LightroomCatalogRestoreMode.KeepLocal)
            {
                if (!cloudIsNew)
                {
                    return new LightroomCatalogRestoreResult(LightroomCatalogRestoreStatus.UpToDate, cloudChangedAt, localChangedAt);
                }

                if (localIsNew)
                {
                    return new LightroomCatalogRestoreResult(LightroomCatalogRestoreStatus.KeptLocal, cloudChangedAt, localChangedAt);
                }
            }

            if (mode is LightroomCatalogRestoreMode.TakeCloud)
            {
                // This cloud catalog has already been set aside beside the local one.
                if (sync is not null && sync.CloudHash == catalog.ContentHash && sync.LocalChangedAt == DateTime.MinValue)
                {
                    return new LightroomCatalogRestoreResult(LightroomCatalogRestoreStatus.Restored, cloudChangedAt, localChangedAt);
                }

                // The aside folder is created before the download, so a failed fetch can leave it
                // behind empty.
                string aside = Directory.CreateDirectory(AsideFolder(lightroom)).FullName;

                // The cloud copy is saved beside the local catalog, which stays in place.
                await primitives.FetchVerifiedAsync(catalog.ContentHash, Path.Combine(aside, Path.GetFileName(catalog.RelativePath)), $"'{catalog.RelativePath}'", cancellationToken: cancellationToken).ConfigureAwait(false);

                // The false flag and MinValue record that the local catalog was not replaced, only
                // given a sibling copy.
                LightroomCatalogSync.Write(shootingFolder, new LightroomCatalogSync(catalog.ContentHash, DateTime.MinValue, false));
                return new LightroomCatalogRestoreResult(LightroomCatalogRestoreStatus.Restored, cloudChangedAt, localChangedAt);
            }
        }

        Directory.CreateDirectory(lightroom);

        // The catalog is fetched under a temporary name so the real catalog file is never half
        // written.
        string partial = Path.Combine(lightroom, Path.GetFileName(catalog.RelativePath) + ".ingestpart");

        await primitives.FetchVerifiedAsync(catalog.ContentHash, partial, $"'{catalog.RelativePath}'", cancellationToken: cancellationToken).ConfigureAwait(false);

        string destination = Path.Combine(lightroom, Path.GetFileName(catalog.RelativePath));

        try
        {
            // The Replaced folder, the sync record and the partial file are always kept. Without a
            // local catalog only stray journals are moved, since nothing else can clash with the
            // restored catalog.
            List<FileSystemInfo> displaced = new DirectoryInfo(lightroom).EnumerateFileSystemInfos()
                .Where(entry => entry.Name is not ("Replaced" or ".zalvirel-sync.json")
                    && entry.Name != Path.GetFileName(partial)
                    && (local is not null || LightroomCatalogFolder.IsJournal(entry.Name)))
                .OrderBy(static entry => LightroomCatalogFolder.IsJournal(entry.Name) ? 0 : 1)
                .ToList();

            if (displaced.Count > 0)
            {
                // The download can take a long time, so the open check is repeated just before
                // files are moved.
                if (LightroomCatalogFolder.IsOpen(shootingFolder))
                {
                    FileCleanup.TryDelete(partial);
                    return new LightroomCatalogRestoreResult(LightroomCatalogRestoreStatus.Open, cloudChangedAt, localChangedAt);
                }

                string aside = Directory.CreateDirectory(AsideFolder(lightroom)).FullName;

                // What the restored catalog would be mixed with moves aside, journals first.
                foreach (FileSystemInfo entry in displaced)
                {
                    string target = Path.Combine(aside, entry.Name);

                    if (entry is DirectoryInfo directory)
                    {
                        directory.MoveTo(target);
                    }
                    else
                    {
                        File.Move(entry.FullName, target);
                    }
                }
            }

            // Files that travel with the catalog also go through a temporary name, and each one
            // overwrites any existing copy.
            foreach (ShootingManifestArtefact entry in travelling.Where(static entry => !LightroomCatalogFolder.IsCatalog(entry.RelativePath)))
            {
                string artefactPath = Path.Combine(shootingFolder, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(artefactPath)!);
                await primitives.FetchVerifiedAsync(entry.ContentHash, artefactPath + ".ingestpart", $"'{entry.RelativePath}'", cancellationToken: cancellationToken).ConfigureAwait(false);
                File.Move(artefactPath + ".ingestpart", artefactPath, true);
            }

            // The catalog is renamed into place last.
            File.Move(partial, destination, true);
        }
        catch
        {
            // The partial file must not linger in the catalog folder where an editor
            // could be handed a damaged catalog.
            FileCleanup.TryDelete(partial);
            throw;
        }

        // The baseline keeps the catalog that was just restored out of the "new local change" state, so the next reconciliation does not
        // mistake the restore for an edit and push the same catalog straight back up.
        LightroomCatalogSync.Write(shootingFolder, new LightroomCatalogSync(catalog.ContentHash, LightroomCatalogSync.ChangedAt(destination), true));
        return new LightroomCatalogRestoreResult(LightroomCatalogRestoreStatus.Restored, cloudChangedAt, localChangedAt);
    }

    /// <summary>A fresh <c>Replaced</c> folder for one restore, whole second and all.</summary>
    /// <remarks>
    /// The name is the moment of the restore; another restore within the same second gets a numbered suffix.
    /// </remarks>
    private static string AsideFolder(string lightroom)
    {
        string replaced = Path.Combine(lightroom, "Replaced");
        // Local time is used because the folder name is meant to be read by the user.
        string stamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);
        string folder = Path.Combine(replaced, stamp);
        // The first clash gets suffix 2, so the folders run stamp, "stamp 2", "stamp 3" and so on.
        int counter = 2;

        while (Directory.Exists(folder))
        {
            folder = Path.Combine(replaced, $"{stamp} {counter}");
            counter++;
        }

        return folder;
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "The Lightroom catalog of shooting {ShootingId} is in the cloud storage, but the backup could not be stamped on the shooting.")]
    private partial void LogLightroomBackupNotStamped(Guid shootingId, Exception exception);
}

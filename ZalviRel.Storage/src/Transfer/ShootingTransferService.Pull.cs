using static ZalviRel.Core.Catalog.CatalogResults;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Editing.Lightroom;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Media;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Storage;
using ZalviRel.Core.Storage.LightroomCatalog;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Core.Storage.ResolveProject;
using ZalviRel.Core.Storage.Transfer;
using ZalviRel.Interfaces.Repositories;
using System.Text.Json;

namespace ZalviRel.Storage.Transfer;

/// <summary>
/// The pull of a shooting from the remote: its loading, its planning and its setting back out.
/// </summary>
public sealed partial class ShootingTransferService
{
    /// <summary>
    /// Reads a shooting's manifest from the bucket and checks that this build understands it.
    /// </summary>
    private async Task<ShootingManifest> ReadPullManifestAsync(Guid shootingId, CancellationToken cancellationToken)
    {
        var manifestKey = RemoteStorageDefaults.ShootingManifestKey(shootingId);
        // A missing object and a JSON null both end the pull with a message naming the shooting.
        ShootingManifest manifest = JsonSerializer.Deserialize<ShootingManifest>(
                await storage.ReadTextAsync(manifestKey, cancellationToken)
                ?? throw new InvalidOperationException($"No manifest for shooting '{shootingId}' in the bucket."),
                TransferPrimitives.ManifestJson)
            ?? throw new InvalidOperationException($"The manifest for shooting '{shootingId}' is empty.");
        // Format versions above 1 are refused, so this build never half-reads a manifest it does
        // not understand.
        if (manifest.Version > 1)
            throw new InvalidOperationException($"The manifest was written by a newer version of ingest.studio (format {manifest.Version}). Update this installation first.");

        foreach (ShootingManifestAsset entry in manifest.Assets)
        {
            // The manifest names the files: a name that is not a plain file name, or that would
            // escape the folder, is refused.
            var name = entry.FileName + entry.FileExtension;
            // Path.GetFileName strips any directory part, so a name holding a separator differs
            // from it; together with the "." and ".." check, no manifest name can leave the
            // shooting's folder.
            if (string.IsNullOrWhiteSpace(name) || Path.GetFileName(name) != name
                || name is "." or "..")
                throw new InvalidOperationException($"The manifest for shooting '{shootingId}' names '{name}', which is not a plain file name.");
        }

        // Artefact paths are checked the same way before any file is written.
        foreach (ShootingManifestArtefact artefact in manifest.Artefacts)
            TransferPrimitives.EnsureInsideShootingFolder(shootingId, artefact.RelativePath);

        return manifest;
    }

    /// <summary>
    /// Decides where the shooting's files land on this machine - the primary library root and the
    /// shooting's folder under it - creating the shooting locally first when it is not here yet.
    /// </summary>
    private async Task<PullTarget> PreparePullTargetAsync(ShootingManifest manifest, CancellationToken cancellationToken)
    {
        // The roots are copied into a list once, so the primary root and the joined folder are
        // built from the same snapshot.
        IReadOnlyList<string> libraryRoots = [.. await settings.GetLibraryRootsAsync(cancellationToken)];
        var libraryRoot = libraryRoots[0];
        // The shooting keeps the manifest's id, so a later pull finds it by GetByIdAsync instead
        // of creating another.
        Guid localShootingId = await EnsureShootingAsync(manifest, cancellationToken);

        return new PullTarget(libraryRoots, libraryRoot, localShootingId,
            await assets.QueryAsync(new AssetQuery { ShootingId = localShootingId }, cancellationToken), DestinationFolder(manifest),
            Path.Combine(libraryRoot, DestinationFolder(manifest).Replace('/', Path.DirectorySeparatorChar)));
    }

    /// <summary>
    /// The shooting's folder relative to the library root, '/'-separated: the library's built-in
    /// layout from the manifest's client, date, title and kind.
    /// </summary>
    private static string DestinationFolder(ShootingManifest manifest) =>
        LibraryPathBuilder.BuildShootingFolder(string.Empty, manifest.ClientName,
            manifest.ProductionDate ?? DateTime.Today, manifest.Title, KindOf(manifest)).Replace('\\', '/');

    /// <summary>
    /// Plans a pull: the files this machine lacks (by content hash, leaving out what this library threw
    /// away for good) are fetched into the shooting's folder, the files the catalogue knows but the disk
    /// lost are fetched back to where they were, and with <paramref name="includeArchived"/> the archived
    /// files whose drive is not connected are fetched into the home library. A file held here whose
    /// assessment differs from the manifest is left alone and counted as diverged.
    /// </summary>
    private async Task<PullPlan> PlanPullAsync(ShootingManifest manifest, PullTarget target, bool includeArchived,
        CancellationToken cancellationToken)
    {
        (IReadOnlyList<string> libraryRoots, string libraryRoot, _,
            IReadOnlyList<Asset> localAssets, _, _) = target;

        // Each hash is asked for once, even if several entries share it.
        IReadOnlyCollection<string> recorded = await hashIndex.GetExistingHashesAsync(
            [.. manifest.Assets.Select(asset => asset.ContentHash).Distinct(StringComparer.Ordinal)],
            cancellationToken);
        List<ShootingManifestAsset> missing = [.. manifest.Assets.Where(asset => !recorded.Contains(asset.ContentHash))];

        // Content this library has buried for good is not brought back by a pull.
        if (missing.Count > 0)
        {
            IReadOnlyList<ReturningContent> returning = await bin.GetReturningAsync(
                [.. missing.Select(entry => entry.ContentHash).Distinct(StringComparer.Ordinal)],
                cancellationToken);
            // A bin entry without an asset id is taken as content thrown away for good; content
            // still tied to an asset may be pulled again.
            HashSet<string> buried = [.. returning.Where(entry => entry.AssetId is null).Select(entry => entry.ContentHash)];
            missing = [.. missing.Where(entry => !buried.Contains(entry.ContentHash))];
        }

        // Lost means a live home-library asset whose file is absent at its recorded path. Only
        // one asset per hash is kept, since one download restores one path.
        Dictionary<string, Asset> lost = localAssets
            .Where(asset => asset.TrashedAt is null && asset.StorageLocation == StorageLocation.Home
                && asset.RelativePath is not null && !File.Exists(LibraryRoots.Combine(libraryRoots, asset.RelativePath)))
            .DistinctBy(asset => asset.ContentHash, StringComparer.Ordinal)
            .ToDictionary(asset => asset.ContentHash, StringComparer.Ordinal);

        // Where archive drives are not supported, the set is empty and every archived asset counts
        // as stranded.
        HashSet<Guid> connected = archiveDrives.IsSupported
            ? [.. (await archiveDrives.GetConnectedTargetsAsync(cancellationToken)).Select(drive => drive.TargetId)]
            : [];
        // An archived asset counts as stranded when it has no target id or its target is not among
        // the connected drives.
        Dictionary<string, Asset> stranded = localAssets
            .Where(asset => asset.TrashedAt is null && asset.StorageLocation == StorageLocation.Archive
                && asset.RelativePath is not null && !(asset.ArchiveTargetId is { } location && connected.Contains(location)))
            .DistinctBy(asset => asset.ContentHash, StringComparer.Ordinal)
            .ToDictionary(asset => asset.ContentHash, StringComparer.Ordinal);

        // The missing and the lost come from different sets (not in the hash index against assets
        // whose hash is known), so the same manifest entry is normally not queued under both.
        var work = missing.Select(entry => new PullItem(entry, null, null))
            .Concat(manifest.Assets.Where(entry => lost.ContainsKey(entry.ContentHash))
                .Select(entry => new PullItem(entry, LibraryRoots.Combine(libraryRoots, lost[entry.ContentHash].RelativePath!), lost[entry.ContentHash].Id)));
        // A stranded file is restored under the primary library root at its recorded relative path; the
        // separators are converted for the local file system.
        if (includeArchived)
            work = work.Concat(manifest.Assets.Where(entry => stranded.ContainsKey(entry.ContentHash))
                .Select(entry => new PullItem(entry, Path.Combine(libraryRoot, stranded[entry.ContentHash].RelativePath!
                    .Replace('/', Path.DirectorySeparatorChar)), stranded[entry.ContentHash].Id, BringHome: true)));
        // Materialised once, so the hash set, the byte total and the download all read the same
        // list.
        List<PullItem> pullItems = [.. work];

        Dictionary<string, Asset> localByHash = localAssets.DistinctBy(asset => asset.ContentHash, StringComparer.Ordinal)
            .ToDictionary(asset => asset.ContentHash, StringComparer.Ordinal);
        HashSet<string> fetching = [.. pullItems.Select(item => item.Entry.ContentHash)];
        // Only files left alone are checked for divergence; a file being fetched is not counted,
        // whatever its record says.
        var diverged = manifest.Assets.Count(entry => !fetching.Contains(entry.ContentHash)
            && localByHash.TryGetValue(entry.ContentHash, out Asset? local) && Diverges(local, entry));
        // The total comes from the manifest's sizes, so progress is measured against what the
        // bucket says it holds.
        var totalBytes = pullItems.Sum(item => item.Entry.SizeBytes);
        return new PullPlan(pullItems, stranded, diverged, totalBytes);
    }

    /// <summary>
    /// Whether the local assessment of a file - its retention, rating or colour label - differs from
    /// the manifest's.
    /// </summary>
    private static bool Diverges(Asset local, ShootingManifestAsset entry) =>
        local.Retention != entry.Retention || local.Rating != entry.Metadata.Rating
            || !string.Equals(local.ColorLabel, entry.Metadata.ColorLabel, StringComparison.Ordinal);

    /// <summary>
    /// Returns the local shooting for the manifest, creating it - with its client and project, matched
    /// by name or added - when this catalogue does not hold it yet.
    /// </summary>
    private async Task<Guid> EnsureShootingAsync(ShootingManifest manifest, CancellationToken cancellationToken)
    {
        // A shooting already here is used as it stands; its metadata is not updated from the
        // manifest.
        ZalviRel.Core.Models.Shootings.Shooting? local = await shootings.GetByIdAsync(manifest.ShootingId, cancellationToken);
        if (local is not null)
            return local.Id;

        Guid? clientId = null;
        var clientName = manifest.ClientName?.Trim();
        if (!string.IsNullOrEmpty(clientName))
        {
            IReadOnlyList<Client> localClients = await clients.GetAllAsync(cancellationToken);
            // Matching trims both sides and ignores case, so "Acme " and "acme" are one client and
            // no duplicate is created.
            Client? localClient = localClients.FirstOrDefault(client => string.Equals(
                client.Name.Trim(), clientName, StringComparison.OrdinalIgnoreCase));
            if (localClient is null)
            {
                localClient = new Client { Name = clientName };
                await clients.AddAsync(localClient, cancellationToken);
            }
            clientId = localClient.Id;
        }

        Guid? projectId = null;
        var projectName = manifest.ProjectName?.Trim();
        if (!string.IsNullOrEmpty(projectName))
        {
            IReadOnlyList<Project> localProjects = await projects.GetAllAsync(cancellationToken);
            // A project is matched only under the same client, so two clients' projects with the
            // same title stay apart.
            Project? localProject = localProjects.FirstOrDefault(project => project.ClientId == clientId
                && string.Equals(project.Title.Trim(), projectName, StringComparison.OrdinalIgnoreCase));
            if (localProject is null)
            {
                localProject = new Project { Title = projectName, ClientId = clientId };
                await projects.AddAsync(localProject, cancellationToken);
            }
            projectId = localProject.Id;
        }

        // When a project was resolved the client id stays empty: the shooting then reaches its
        // client through the project.
        var added = new ZalviRel.Core.Models.Shootings.Shooting
        {
            Id = manifest.ShootingId,
            Title = manifest.Title,
            Description = manifest.Description,
            Location = manifest.Location,
            ProductionDate = manifest.ProductionDate,
            Kind = KindOf(manifest),
            ProjectId = projectId,
            ClientId = projectId is null ? clientId : null
        };
        await shootings.AddAsync(added, cancellationToken);

        return added.Id;
    }

    /// <summary>
    /// A manifest the previous build wrote carries no kind: the shooting comes in as a photo shooting,
    /// the column's own default.
    /// </summary>
    private static ShootingKind KindOf(ShootingManifest manifest) =>
        manifest.Kind ?? ShootingKind.Photo;

    /// <summary>
    /// Adds the asset record for a downloaded file, carrying the manifest's capture metadata, its
    /// tags and - through <paramref name="shootingId"/> - the asset's shooting assignment, so a pulled
    /// shooting is not thinner than its source.
    /// </summary>
    private async Task<Guid> RegisterAssetAsync(ShootingManifestAsset entry, string targetPath, string libraryRoot,
        Guid shootingId, CancellationToken cancellationToken)
    {
        var fileName = Path.GetFileName(targetPath);
        // Stored relative to the primary library root with forward slashes, whatever the local separator.
        var relativePath = Path.GetRelativePath(libraryRoot, targetPath).Replace('\\', '/');
        // Videos also take the duration, codec and frame rate; audio and every other kind take
        // only the common fields.
        Asset asset = entry.MediaType switch
        {
            AssetMediaType.Video => new Video
            {
                ContentHash = entry.ContentHash,
                FileName = Path.GetFileNameWithoutExtension(fileName),
                FileExtension = Path.GetExtension(fileName).ToLowerInvariant(),
                RelativePath = relativePath,
                ShootingId = shootingId,
                Retention = entry.Retention,
                StorageLocation = StorageLocation.Home,
                Duration = entry.Duration,
                VideoCodec = entry.Metadata.VideoCodec,
                FrameRate = entry.Metadata.FrameRate
            },
            AssetMediaType.Audio => new Audio
            {
                ContentHash = entry.ContentHash,
                FileName = Path.GetFileNameWithoutExtension(fileName),
                FileExtension = Path.GetExtension(fileName).ToLowerInvariant(),
                RelativePath = relativePath,
                ShootingId = shootingId,
                Retention = entry.Retention,
                StorageLocation = StorageLocation.Home
            },
            _ => new Asset
            {
                ContentHash = entry.ContentHash,
                FileName = Path.GetFileNameWithoutExtension(fileName),
                FileExtension = Path.GetExtension(fileName).ToLowerInvariant(),
                RelativePath = relativePath,
                ShootingId = shootingId,
                Retention = entry.Retention,
                StorageLocation = StorageLocation.Home
            }
        };
        ApplyCaptureMetadata(asset, entry.Metadata);

        // The record is saved before the tags are set, since the tags are written against the
        // asset's id.
        await assets.AddAsync(asset, cancellationToken);
        // Only a non-empty keyword list is written, so a manifest with no keywords does not touch
        // the tags.
        if (entry.Metadata.Keywords.Count > 0)
            await marks.SetTagsAsync(asset.Id, entry.Metadata.Keywords, TagSource.Sidecar, cancellationToken);

        return asset.Id;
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
        // The resolution is set only when both sides are present, never one without the other.
        if (metadata.PixelWidth is { } width && metadata.PixelHeight is { } height)
        {
            asset.ResolutionWidth = width;
            asset.ResolutionHeight = height;
        }
    }

    /// <summary>
    /// Restores what travels beside the media once the files are down: the shooting folder's other
    /// files and the Lightroom catalogue. A catalogue that cannot be restored is reported as a failure.
    /// </summary>
    private async Task RestorePullExtrasAsync(Guid shootingId, ShootingManifest manifest, PullTarget target,
        List<ShootingTransferFailure> failures, CancellationToken cancellationToken)
    {
        (_, _, _, IReadOnlyList<Asset> localAssets, string relativeFolder, string targetFolder) = target;
        // The plain artefacts go first; the Lightroom catalogue follows on its own course.
        await RestoreArtefactsAsync(manifest, targetFolder, relativeFolder, localAssets, failures, cancellationToken);
        try
        {
            // A catalogue failure is recorded as one failure named "Lightroom" and does not end
            // the pull.
            await catalogs.RestoreLightroomCatalogAsync(shootingId, targetFolder, default(LightroomCatalogRestoreMode),
                cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            failures.Add(new ShootingTransferFailure("Lightroom", exception.Message));
        }
    }

    /// <summary>
    /// Fetches the manifest's artefacts into the shooting's folder at their relative paths. A file
    /// already there with the same content, or holding an edit this library recorded for that path, is
    /// left as it is.
    /// </summary>
    private async Task RestoreArtefactsAsync(ShootingManifest manifest, string shootingFolder, string relativeFolder,
        IReadOnlyList<Asset> shootingAssets, List<ShootingTransferFailure> failures, CancellationToken cancellationToken)
    {
        // Up to eight artefacts are fetched at once; the lock guards the failure list shared
        // between them.
        var parallel = new ParallelOptions { MaxDegreeOfParallelism = TransferPrimitives.TransferConcurrency, CancellationToken = cancellationToken };
        var sync = new Lock();
        IEnumerable<ShootingManifestArtefact> artefacts = manifest.Artefacts
            .Where(artefact => !LightroomCatalogFolder.Contains(artefact.RelativePath));
        // Edits are keyed by their library-relative path without regard to case; one path may
        // carry several recorded hashes.
        ILookup<string, string> vouchedEdits = shootingAssets
            .Where(asset => asset.EditedRelativePath is not null && asset.EditedContentHash is not null)
            .ToLookup(asset => asset.EditedRelativePath!, asset => asset.EditedContentHash!, StringComparer.OrdinalIgnoreCase);

        await Parallel.ForEachAsync(artefacts, parallel, async (artefact, token) =>
        {
            var targetPath = Path.Combine(shootingFolder, artefact.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                if (File.Exists(targetPath))
                {
                    var localHash = await hasher.ComputeHashAsync(targetPath, cancellationToken: token);
                    // A file matching the manifest, or matching an edit this library recorded for
                    // that path, is kept, so a local edit is never overwritten. The lookup key
                    // joins the shooting's relative folder and the artefact's path.
                    if (localHash == artefact.ContentHash
                        || vouchedEdits[relativeFolder + "/" + artefact.RelativePath].Contains(localHash))
                        return;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
                var partialPath = targetPath + ".ingestpart";
                await primitives.FetchVerifiedAsync(artefact.ContentHash, partialPath, $"'{artefact.RelativePath}'",
                    cancellationToken: token);
                // The file at the path is replaced only after the fetch has been verified into the
                // side copy.
                File.Move(partialPath, targetPath, overwrite: true);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                using (sync.EnterScope())
                    failures.Add(new ShootingTransferFailure(artefact.RelativePath, exception.Message));
            }
        });
    }
}

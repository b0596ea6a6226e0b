using ZalviRel.Core.Archive;
using static ZalviRel.Core.Catalog.CatalogResults;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Editing.Lightroom;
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
/// The push of a shooting to the remote: its loading, its comparison with what the remote already
/// holds and the uploads it leaves over, and the publishing.
/// </summary>
public sealed partial class ShootingTransferService
{
    /// <summary>
    /// Collects what a push must consider about one shooting: the shooting's row, its assets - the
    /// pushable ones, the trashed ones and the full rows the manifest is built from - and the
    /// shooting's manifest already in the bucket, when there is one.
    /// </summary>
    private async Task<PushInput> LoadPushInputAsync(Guid shootingId, CancellationToken cancellationToken)
    {
        var startedAt = DateTime.UtcNow;
        var shooting = await shootings.GetByIdAsync(shootingId, cancellationToken)
            ?? throw new InvalidOperationException($"Shooting '{shootingId}' does not exist.");

        IReadOnlyList<string> libraryRoots = [.. await settings.GetLibraryRootsAsync(cancellationToken)];
        var workingRoot = await settings.GetValueAsync("WorkingRoot", cancellationToken);
        var shootingAssets = (await assets.QueryAsync(new AssetQuery { ShootingId = shootingId }, cancellationToken))
            .ToList();
        // The shooting's assets are loaded again by id so the manifest is built from full rows, with
        // their tags and video fields, where the shooting's list may hold less.
        IReadOnlyList<Asset> allAssets = await assets.GetByIdsAsync([.. shootingAssets.Select(asset => asset.Id)], cancellationToken);
        // Discarded and trashed assets are left out of the push; the trashed ones are kept apart so
        // their files are not shipped as artefacts.
        var catalogAssets = shootingAssets.Where(asset => asset.Retention != AssetRetention.Discarded
            && asset.TrashedAt is null).ToList();
        var trashedAssets = shootingAssets.Where(asset => asset.TrashedAt is not null).ToList();
        var fullAssets = allAssets.ToDictionary(asset => asset.Id);

        ShootingManifest? previous = await primitives.TryReadManifestAsync(
            RemoteStorageDefaults.ShootingManifestKey(shootingId), cancellationToken);
        // Entries are keyed by hash, first one winning, so a file missing here can keep the
        // sidecar hash the previous manifest named.
        Dictionary<string, ShootingManifestAsset> previousByHash = previous?.Assets
            .DistinctBy(entry => entry.ContentHash, StringComparer.Ordinal).ToDictionary(entry => entry.ContentHash, StringComparer.Ordinal)
            ?? [];

        return new PushInput(shooting, libraryRoots, workingRoot, startedAt, shootingAssets, catalogAssets,
            trashedAssets, fullAssets, previous, previousByHash);
    }

    /// <summary>
    /// Compares the pushable assets against the remote with one size lookup rather than a request per
    /// file: a file missing here that the bucket already holds is carried over as it stands, one the
    /// bucket lacks too is a failure, and every file found here becomes a candidate - marked already
    /// uploaded when the bucket holds an object of the same size under its hash.
    /// </summary>
    private async Task<PushPlan> ComparePushAsync(PushInput input,
        IProgress<ShootingTransferProgress>? progress, CancellationToken cancellationToken)
    {
        (Shooting shooting, IReadOnlyList<string> libraryRoots, string workingRoot, DateTime startedAt,
            List<Asset> shootingAssets, List<Asset> catalogAssets, List<Asset> trashedAssets,
            Dictionary<Guid, Asset> fullAssets, ShootingManifest? previous,
            Dictionary<string, ShootingManifestAsset> previousByHash) = input;

        var failures = new List<ShootingTransferFailure>();
        var pending = new List<PushCandidate>(catalogAssets.Count);
        var carried = new List<ShootingManifestAsset>();
        var booked = new List<AssetCopyRecord>(catalogAssets.Count);

        progress?.Report(new ShootingTransferProgress(
            ShootingTransferPhase.Comparing, 0, catalogAssets.Count, 0, 0, null));

        // One size lookup for every hash, each key once, instead of a request per file.
        IReadOnlyDictionary<string, long> remoteSizes = await storage.GetSizesAsync(
            [.. catalogAssets.Select(asset => RemoteStorageDefaults.ObjectKey(asset.ContentHash)).Distinct(StringComparer.Ordinal)],
            cancellationToken);
        IReadOnlyList<ArchiveDrive> connectedDrives =
            await AssetLocations.ConnectedDrivesAsync(shootingAssets, archiveDrives, cancellationToken);

        foreach (Asset asset in catalogAssets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var localPath = AssetLocations.Resolve(asset, connectedDrives, libraryRoots, workingRoot);
            if (localPath is null || !File.Exists(localPath))
            {
                // A file missing here that the bucket already holds is carried over, with the sidecar
                // the previous manifest named; one the bucket lacks too fails on its own and the rest
                // of the push goes on.
                previousByHash.TryGetValue(asset.ContentHash, out ShootingManifestAsset? previousEntry);

                // A file only the bucket still holds is kept in the manifest at the bucket's size,
                // and its cloud copy is booked.
                if (remoteSizes.ContainsKey(RemoteStorageDefaults.ObjectKey(asset.ContentHash)))
                {
                    Asset full = fullAssets.GetValueOrDefault(asset.Id) ?? asset;
                    var size = remoteSizes[RemoteStorageDefaults.ObjectKey(asset.ContentHash)];
                    carried.Add(ToManifestAsset(full, size, previousEntry?.SidecarContentHash));
                    booked.Add(new AssetCopyRecord(asset.Id, size));
                    continue;
                }

                // A file missing on both sides fails with no message and is left out of the
                // manifest.
                failures.Add(new ShootingTransferFailure(asset.FileName + asset.FileExtension, null));
                continue;
            }

            var sidecarPath = AssetLocations.FindSidecar(localPath);
            string? sidecarHash = null;
            var sidecarSize = 0L;
            if (sidecarPath is not null)
            {
                // A sidecar that cannot be hashed goes unshipped rather than failing its media.
                try
                {
                    sidecarHash = await hasher.ComputeHashAsync(sidecarPath, cancellationToken: cancellationToken);
                    // The size is kept so the upload can skip a sidecar the bucket already holds
                    // at that size.
                    sidecarSize = new FileInfo(sidecarPath).Length;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    LogSidecarUnhashable(localPath, exception);
                    sidecarPath = null;
                }
            }

            Asset source = fullAssets.GetValueOrDefault(asset.Id) ?? asset;
            var localSize = new FileInfo(localPath).Length;
            // A same-size object under the hash counts as uploaded; the hash in the key stands for
            // the content, so the size check only guards against an incomplete object.
            var alreadyUploaded = remoteSizes.TryGetValue(RemoteStorageDefaults.ObjectKey(asset.ContentHash), out var knownSize)
                && knownSize == localSize;
            pending.Add(new PushCandidate(source, localPath, localSize, sidecarPath, sidecarHash, sidecarSize, alreadyUploaded));
        }

        return new PushPlan(pending, carried, failures, booked, connectedDrives);
    }

    /// <summary>
    /// Publishes a finished push: writes the manifest - the candidates the bucket now holds, the carried
    /// entries and the artefacts, keeping the catalogue artefacts the remote manifest names - and
    /// records the cloud copies of what rests in the bucket.
    /// </summary>
    private async Task PublishPushAsync(PushInput input, PushPlan plan, PushUpload upload,
        CancellationToken cancellationToken)
    {
        (Shooting shooting, _, _, DateTime startedAt, _, _, _, _, ShootingManifest? previous, _) = input;
        (List<PushCandidate> candidates, List<ShootingManifestAsset> carried, _,
            List<AssetCopyRecord> booked, _) = plan;
        List<PushCandidate> uploaded = upload.Uploaded;
        List<ShootingManifestArtefact> artefacts = upload.Artefacts;
        Guid shootingId = shooting.Id;

        // Matched by reference, so only these very candidate objects count as uploaded, not
        // equal-looking copies.
        HashSet<object> uploadedSet = uploaded.ToHashSet<object>(ReferenceEqualityComparer.Instance);
        List<PushCandidate> present = [.. candidates.Where(candidate => candidate.AlreadyUploaded || uploadedSet.Contains(candidate))];
        // The manifest is read again at publishing, so catalogue artefacts written to the bucket
        // since the loading are kept.
        ShootingManifest? existing = await primitives.TryReadManifestAsync(
            RemoteStorageDefaults.ShootingManifestKey(shootingId), cancellationToken) ?? previous;

        var walked = artefacts.Select(entry => entry.RelativePath).ToHashSet(StringComparer.Ordinal);
        // Artefacts found this time come first; the previous manifest's non-catalogue artefacts
        // not found again are kept, so an artefact missing locally still stays listed.
        List<ShootingManifestArtefact> merged =
        [
            .. artefacts,
            .. (previous?.Artefacts ?? []).Where(entry => !walked.Contains(entry.RelativePath)
                && !IsCatalogArtefact(entry.RelativePath)),

            // The catalogue artefacts travel on their own course; the remote manifest's word on them stands.
            .. (existing?.Artefacts ?? []).Where(entry => IsCatalogArtefact(entry.RelativePath))
        ];
        // The manifest is written before the copies are recorded, so a cloud copy is only booked
        // once a manifest names it.
        await storage.WriteTextAsync(RemoteStorageDefaults.ShootingManifestKey(shootingId),
            JsonSerializer.Serialize(BuildManifest(shooting, present, carried, merged), TransferPrimitives.ManifestJson), cancellationToken);

        booked.AddRange(present.Select(candidate => new AssetCopyRecord(candidate.Asset.Id, candidate.SizeBytes)));
        // Bucket copies are booked under the empty id, with the push's start time.
        await locations.RegisterCopiesAsync(AssetCopyKind.Bucket,
            Guid.Empty, booked, startedAt, cancellationToken);
    }

    /// <summary>
    /// Builds the manifest from the assets this push holds and the ones it carried over, with the
    /// shooting's metadata at the time of the push. The artefacts are passed whole by the caller.
    /// </summary>
    private static ShootingManifest BuildManifest(Shooting shooting, IReadOnlyList<PushCandidate> candidates,
        IReadOnlyList<ShootingManifestAsset> carried, IReadOnlyList<ShootingManifestArtefact> artefacts) => new()
        {
            ShootingId = shooting.Id,
            Title = shooting.Title,
            Description = shooting.Description,
            Location = shooting.Location,
            ProductionDate = shooting.ProductionDate,
            Kind = shooting.Kind,
            ClientName = shooting.Client?.Name ?? shooting.Project?.Client?.Name,
            ProjectName = shooting.Project?.Title,
            SourceDeviceName = Environment.MachineName,
            PushedAtUtc = DateTime.UtcNow,
            Assets = [.. candidates.Select(candidate => ToManifestAsset(candidate.Asset, candidate.SizeBytes, candidate.SidecarHash))
                .Concat(carried)],
            Artefacts = artefacts
        };

    private static ShootingManifestAsset ToManifestAsset(Asset asset, long sizeBytes, string? sidecarHash) => new()
    {
        ContentHash = asset.ContentHash,
        FileName = asset.FileName,
        FileExtension = asset.FileExtension,
        SizeBytes = sizeBytes,
        MediaType = AssetKind.Of(asset),
        Retention = asset.Retention,
        SidecarContentHash = sidecarHash,
        // The capture metadata travels with the file, so a pull can rebuild the record without the sidecar.
        Duration = (asset as Video)?.Duration ?? TimeSpan.Zero,
        Metadata = ToCaptureMetadata(asset)
    };

    private static CaptureMetadata ToCaptureMetadata(Asset asset) => new()
    {
        CameraMake = asset.CameraMake,
        CameraModel = asset.CameraModel,
        LensModel = asset.LensModel,
        FocalLengthMm = asset.FocalLengthMm,
        Aperture = asset.Aperture,
        Iso = asset.Iso,
        ExposureTimeSeconds = asset.ExposureTimeSeconds,
        DateTaken = asset.DateTaken,
        FlashFired = asset.FlashFired,
        WhiteBalance = asset.WhiteBalance,
        ColorSpace = asset.ColorSpace,
        GpsLatitude = asset.GpsLatitude,
        GpsLongitude = asset.GpsLongitude,
        Rating = asset.Rating,
        ColorLabel = asset.ColorLabel,
        PixelWidth = asset.ResolutionWidth > 0 ? asset.ResolutionWidth : null,
        PixelHeight = asset.ResolutionHeight > 0 ? asset.ResolutionHeight : null,
        VideoCodec = (asset as Video)?.VideoCodec,
        FrameRate = (asset as Video)?.FrameRate,
        Keywords = [.. asset.AssetTags.Select(link => link.Tag?.Name ?? string.Empty).Where(name => name.Length > 0)]
    };
}

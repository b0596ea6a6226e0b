using static ZalviRel.Core.Catalog.CatalogResults;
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
using ZalviRel.Interfaces.Archive;
using ZalviRel.Interfaces.Authentication;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Storage;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace ZalviRel.Storage.Transfer;

/// <summary>
/// Pushes a shooting's media to the remote bucket and pulls it back: the files are stored once per
/// content hash, the shooting's manifest says what it holds, and the Lightroom catalogue travels
/// beside them. The manifests alone let another machine list the shootings and bring one home.
/// </summary>
public sealed partial class ShootingTransferService(
    IRemoteStorage storage,
    IShootingRepository shootings,
    IAssetRepository assets,
    IAssetHashRepository hashIndex,
    IAssetBinRepository bin,
    IAssetLocationRepository locations,
    IAssetMarkRepository marks,
    IClientRepository clients,
    IProjectRepository projects,
    ISettingsRepository settings,
    IContentHasher hasher,
    IArchiveDriveScanner archiveDrives,
    ILogger<ShootingTransferService> logger,
    ICurrentActor? actor = null) : IShootingTransferService
{
    /// <summary>
    /// The catalogue transfer owns the primitives this service fetches and uploads through, so both
    /// share one set of helpers and the same hasher and logger.
    /// </summary>
    private readonly LightroomCatalogTransfer catalogs
        = new(storage, shootings, hasher, logger);

    /// <summary>
    /// Read through the catalogue transfer each time rather than held twice, so there is one
    /// instance to keep in step.
    /// </summary>
    private TransferPrimitives primitives => this.catalogs.Primitives;

    /// <summary>
    /// One shooting's upload in four steps: the loading, the comparison with what the bucket already
    /// holds, the upload and the publishing of the manifest.
    /// </summary>
    public async Task<ShootingTransferResult> PushAsync(Guid shootingId,
        IProgress<ShootingTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The steps run in this order because each hands the next its shape: the comparison needs
        // the previous manifest from the loading, the upload needs the comparison's candidates.
        PushInput input = await LoadPushInputAsync(shootingId, cancellationToken);
        PushPlan plan = await ComparePushAsync(input, progress, cancellationToken);
        PushUpload upload = await UploadPushAsync(input, plan, progress, cancellationToken);
        // A cancelled push publishes no manifest, so the bucket's manifest only ever names a push
        // that ran to the end; the uploaded objects stay, keyed by hash, and the next push finds
        // them by size.
        if (!upload.Cancelled)
            await PublishPushAsync(input, plan, upload, cancellationToken);

        // The finishing report is sent even after a cancellation, so a progress display always
        // ends.
        progress?.Report(new ShootingTransferProgress(
            ShootingTransferPhase.Completed, upload.ProcessedFiles, upload.Missing.Count,
            upload.ProcessedBytes, upload.TotalBytes, null));

        // Skipped counts the candidates the bucket already held plus the carried entries: with 10
        // pending, 3 of them missing and 2 carried, 10 - 3 + 2 = 9 files needed no upload.
        return new ShootingTransferResult(
            upload.Uploaded.Count, plan.Pending.Count - upload.Missing.Count + plan.Carried.Count, plan.Failures,
            upload.ProcessedBytes, upload.Cancelled);
    }

    /// <summary>
    /// Lists the shootings the remote bucket holds, newest first. One listing finds the manifests,
    /// which are then fetched in parallel.
    /// </summary>
    public async Task<IReadOnlyList<RemoteShooting>> ListRemoteAsync(CancellationToken cancellationToken = default)
    {
        // Without configured storage there is nothing to list, and an empty list is returned
        // instead of a failure.
        if (!(await storage.GetSettingsAsync(cancellationToken)).IsConfigured)
            return [];

        IReadOnlyList<string> keys = await storage.ListKeysAsync(RemoteStorageDefaults.ShootingsPrefix(), cancellationToken);
        // Only keys ending in the manifest name count; the media objects under the same prefix are
        // left out. The ordinal comparison keeps the match exact and case-sensitive.
        List<string> manifestKeys = [.. keys.Where(key => key.EndsWith(RemoteStorageDefaults.ManifestFileName, StringComparison.Ordinal))];
        // One slot per key, written by index, so the parallel reads need no lock and each manifest
        // lands in its own place.
        var manifests = new ShootingManifest?[manifestKeys.Count];
        // At most eight manifests are read at once.
        await Parallel.ForAsync(0, manifestKeys.Count, new ParallelOptions
        {
            MaxDegreeOfParallelism = TransferPrimitives.TransferConcurrency,
            CancellationToken = cancellationToken
        }, async (index, token) => manifests[index] = await primitives.TryReadManifestAsync(manifestKeys[index], token));

        // A manifest that could not be read leaves its slot null and is dropped here, so one bad
        // manifest does not hide the others.
        return [.. manifests.OfType<ShootingManifest>()
            .Select(manifest => new RemoteShooting(manifest.ShootingId, manifest.Title, manifest.ClientName,
                manifest.ProjectName, manifest.ProductionDate, manifest.SourceDeviceName, manifest.PushedAtUtc,
                manifest.Assets.Count, manifest.TotalBytes))
            .OrderByDescending(item => item.PushedAtUtc)];
    }

    /// <summary>
    /// Brings a shooting down from the remote bucket: each file this machine lacks lands in the
    /// shooting's folder, a file the catalogue knows but the disk lost is fetched back to where it was,
    /// and with <paramref name="includeArchived"/> an archived file whose drive is not connected is
    /// fetched into the home library. A file this machine holds is never overwritten; where its
    /// assessment differs from the manifest it is counted as diverged. The shooting's extra files and
    /// its Lightroom catalogue follow.
    /// </summary>
    public async Task<ShootingTransferResult> PullAsync(Guid shootingId,
        bool includeArchived = false,
        IProgress<ShootingTransferProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The manifest is checked before anything is written locally, so a manifest that is
        // refused leaves this machine untouched.
        ShootingManifest manifest = await ReadPullManifestAsync(shootingId, cancellationToken);
        progress?.Report(new ShootingTransferProgress(
            ShootingTransferPhase.Comparing, 0, manifest.Assets.Count, 0, 0, null));

        // The local shooting is created here, before the planning, so the plan can read the
        // shooting's assets.
        PullTarget target = await PreparePullTargetAsync(manifest, cancellationToken);
        PullPlan plan = await PlanPullAsync(manifest, target, includeArchived, cancellationToken);

        PullDownload download = await DownloadPullAsync(manifest, target, plan, progress, cancellationToken);
        // The extras are restored only when the media download was not cancelled.
        if (!download.Cancelled)
            await RestorePullExtrasAsync(shootingId, manifest, target, download.Failures, cancellationToken);

        // What landed here is recorded as a local copy on this installation.
        await locations.RegisterCopiesAsync(AssetCopyKind.Library, HostIdentity.InstallationId,
            download.Landed, download.StartedAt, CancellationToken.None);

        // The byte counter is read atomically because the progress callbacks add to it with
        // Interlocked.
        long processedBytes = Interlocked.Read(in download.ProcessedBytes.Value);
        progress?.Report(new ShootingTransferProgress(
            ShootingTransferPhase.Completed, download.ProcessedFiles, plan.Work.Count,
            processedBytes, plan.TotalBytes, null));

        // Skipped is every manifest entry the plan did not fetch. Stranded files are counted only
        // when they were not asked for: with includeArchived they were fetched and are not
        // reported as stranded.
        return new ShootingTransferResult(download.Downloaded, manifest.Assets.Count - plan.Work.Count,
            download.Failures, processedBytes, download.Cancelled, plan.Diverged,
            includeArchived
                ? 0
                : manifest.Assets.Count(entry => plan.Stranded.ContainsKey(entry.ContentHash)));
    }

    /// <summary>
    /// Removes a shooting's manifest from the remote bucket - its files stay (content another shooting
    /// may still use), it simply no longer appears in <see cref="ListRemoteAsync"/>.
    /// </summary>
    public async Task RemoveRemoteAsync(Guid shootingId, CancellationToken cancellationToken = default)
    {
        // Withdrawing from the remote is reserved for those who may remove for good.
        if (actor is not null && !actor.MayRemoveForGood)
            throw new UnauthorizedAccessException(
                "Withdrawing a shooting from the cloud storage is reserved for administrators.");

        // Only the manifest key is deleted; the content-addressed objects are left, since another
        // shooting's manifest may point at the same hash.
        await storage.DeleteAsync(RemoteStorageDefaults.ShootingManifestKey(shootingId), cancellationToken);
    }

    /// <summary>
    /// Generated logging methods; each takes the exception so the warning keeps its cause while the
    /// transfer goes on.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not hash the sidecar of {File}.")]
    private partial void LogSidecarUnhashable(string file, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not upload the sidecar {Sidecar}.")]
    private partial void LogSidecarNotUploaded(string sidecar, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not download the sidecar for {File}.")]
    private partial void LogSidecarNotDownloaded(string file, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not place the sidecar for {File}.")]
    private partial void LogSidecarNotPlaced(string file, Exception exception);

    /// <summary>
    /// Both the Lightroom catalogue and the Resolve project are kept out of the plain artefact
    /// handling on a push.
    /// </summary>
    internal static bool IsCatalogArtefact(string path) =>
        LightroomCatalogFolder.Contains(path) || ResolveProjectFile.IsProjectFile(path);
}

using ZalviRel.Core.Archive;
using static ZalviRel.Core.Catalog.CatalogResults;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Storage;
using ZalviRel.Core.Storage.Transfer;
using System.Runtime.CompilerServices;

namespace ZalviRel.Storage.Transfer;

/// <summary>
/// The shapes a push and a pull pass between their steps.
/// </summary>
public sealed partial class ShootingTransferService
{
    /// <summary>
    /// What the loading step hands the comparison, the upload and the publishing: the shooting, the
    /// library roots and the working one, the moment the push started, the shooting's assets whole,
    /// its pushable ones, its trashed ones, the full rows by id, and the shooting's manifest already in
    /// the bucket with its entries by content hash.
    /// </summary>
    private sealed record PushInput(Shooting Shooting, IReadOnlyList<string> LibraryRoots, string WorkingRoot,
        DateTime StartedAt, List<Asset> ShootingAssets, List<Asset> CatalogAssets, List<Asset> TrashedAssets,
        Dictionary<Guid, Asset> FullAssets, ShootingManifest? Previous,
        Dictionary<string, ShootingManifestAsset> PreviousByHash);

    /// <summary>
    /// What the comparison step leaves to the upload and the publishing: the candidates found here, the
    /// entries carried over for files only the bucket still holds, the files missing on both sides, the
    /// copy records already due, and the connected archive drives.
    /// </summary>
    private sealed record PushPlan(List<PushCandidate> Pending, List<ShootingManifestAsset> Carried,
        List<ShootingTransferFailure> Failures, List<AssetCopyRecord> Booked,
        IReadOnlyList<ArchiveDrive> ConnectedDrives);

    /// <summary>
    /// What the download step leaves to the end of the pull: its counts, failures and the copies that landed.
    /// </summary>
    private sealed class PullDownload
    {
        /// <summary>
        /// Boxed so the download's Interlocked updates and this result share one counter.
        /// </summary>
        public StrongBox<long> ProcessedBytes { get; init; } = new(0);
        public int ProcessedFiles;
        public int Downloaded;
        public List<ShootingTransferFailure> Failures { get; init; } = [];
        public bool Cancelled;
        public DateTime StartedAt;
        public List<AssetCopyRecord> Landed { get; init; } = [];
    }

    /// <summary>
    /// One pushable file found on this machine, with its sidecar and whether the bucket already holds it.
    /// </summary>
    private sealed record PushCandidate(Asset Asset, string LocalPath, long SizeBytes, string? SidecarPath,
        string? SidecarHash, long SidecarSizeBytes, bool AlreadyUploaded);

    /// <summary>
    /// What the upload step hands the publishing: its counters, the files it uploaded, the artefacts
    /// and whether it was cancelled.
    /// </summary>
    private sealed class PushUpload
    {
        public long ProcessedBytes;
        public int ProcessedFiles;
        public long TotalBytes { get; init; }
        public List<PushCandidate> Missing { get; init; } = [];
        public List<PushCandidate> Uploaded { get; init; } = [];
        public List<ShootingManifestArtefact> Artefacts { get; set; } = [];
        public bool Cancelled { get; set; }
    }

    /// <summary>
    /// One file a pull fetches: where it is restored to when the catalogue already knows it, its asset,
    /// and whether it is brought home from an archive.
    /// </summary>
    private sealed record PullItem(ShootingManifestAsset Entry, string? RestoreTo, Guid? AssetId,
        bool BringHome = false);

    /// <summary>
    /// Where a shooting's files land on this machine: the library roots and the working one, the local
    /// shooting's id, its assets, and the shooting's folder - relative and in full.
    /// </summary>
    private sealed record PullTarget(IReadOnlyList<string> LibraryRoots, string LibraryRoot,
        Guid LocalShootingId, IReadOnlyList<Asset> LocalAssets,
        string RelativeFolder, string TargetFolder);

    /// <summary>
    /// What the planning step leaves to the download: the files to fetch, the archived assets whose
    /// drive is not connected keyed by content hash, the count of diverged files and the bytes to fetch.
    /// </summary>
    private sealed record PullPlan(List<PullItem> Work, Dictionary<string, Asset> Stranded, int Diverged,
        long TotalBytes);
}

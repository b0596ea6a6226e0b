using ZalviRel.Core.Archive;
using ZalviRel.Core.Editing.Lightroom;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Storage;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Core.Storage.ResolveProject;
using ZalviRel.Core.Storage.Transfer;

namespace ZalviRel.Storage.Transfer;

/// <summary>
/// The upload of a shooting to the remote: its media and its sidecars, and the artefacts - what the
/// shooting's folder also holds.
/// </summary>
public sealed partial class ShootingTransferService
{
    /// <summary>
    /// Uploads what the plan found missing at the remote, in parallel: each media file, then its .xmp.
    /// A failed upload is recorded and the batch goes on; a cancellation ends the push. Sidecars of
    /// files the bucket already holds are uploaded when the bucket lacks them, and the rest of the
    /// shooting's folder is uploaded as artefacts - leaving out the media, their sidecars and the
    /// trashed originals.
    /// </summary>
    private async Task<PushUpload> UploadPushAsync(PushInput input, PushPlan plan,
        IProgress<ShootingTransferProgress>? progress, CancellationToken cancellationToken)
    {
        (Shooting shooting, IReadOnlyList<string> libraryRoots, string workingRoot, _,
            List<Asset> shootingAssets, _, List<Asset> trashedAssets, _, _,
            _) = input;
        (List<PushCandidate> pending, _, List<ShootingTransferFailure> failures, _,
            IReadOnlyList<ArchiveDrive> connectedDrives) = plan;

        // One size lookup for every distinct sidecar, shared by both upload rounds.
        IReadOnlyDictionary<string, long> sidecarSizes = await storage.GetSizesAsync(
            [.. pending.Select(candidate => candidate.SidecarHash)
                .OfType<string>().Distinct(StringComparer.Ordinal)
                .Select(RemoteStorageDefaults.ObjectKey)], cancellationToken);

        var missing = pending.Where(candidate => !candidate.AlreadyUploaded).ToList();
        var totalBytes = missing.Sum(candidate => candidate.SizeBytes);
        // The upload keeps its counters in fields so the parallel loop can update them with
        // Interlocked.
        var upload = new PushUpload { Missing = missing, TotalBytes = totalBytes, Uploaded = new List<PushCandidate>(missing.Count) };
        List<PushCandidate> uploaded = upload.Uploaded;
        List<ShootingManifestArtefact> artefacts = [];
        var cancelled = false;
        var sync = new Lock();
        var parallel = new ParallelOptions { MaxDegreeOfParallelism = TransferPrimitives.TransferConcurrency, CancellationToken = cancellationToken };
        try
        {
            await Parallel.ForEachAsync(missing, parallel, async (candidate, token) =>
            {
                var fileName = candidate.Asset.FileName + candidate.Asset.FileExtension;
                // Counters are read with Volatile and Interlocked, since up to eight uploads
                // update them at once.
                void Report() => progress?.Report(new ShootingTransferProgress(
                    ShootingTransferPhase.Uploading, Volatile.Read(in upload.ProcessedFiles), missing.Count,
                    Interlocked.Read(in upload.ProcessedBytes), totalBytes, fileName));

                Report();
                try
                {
                    // The object key is the content hash, so the same content is only ever stored
                    // once in the bucket.
                    await storage.UploadFileAsync(RemoteStorageDefaults.ObjectKey(candidate.Asset.ContentHash), candidate.LocalPath,
                        new DelegateProgress<long>(bytes =>
                        {
                            Interlocked.Add(ref upload.ProcessedBytes, bytes);
                            Report();
                        }), token);

                    // The .xmp goes after its media; its own failure does not fail the media.
                    await UploadSidecarAsync(candidate, sidecarSizes, token);

                    // The list is shared between the parallel uploads, so additions go through the
                    // lock.
                    using (sync.EnterScope())
                        uploaded.Add(candidate);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    using (sync.EnterScope())
                        failures.Add(new ShootingTransferFailure(fileName, exception.Message));
                }

                // Counted whether the file succeeded or failed, so progress reaches the total.
                Interlocked.Increment(ref upload.ProcessedFiles);
            });

            // A file the bucket already holds may still lack its .xmp there.
            await Parallel.ForEachAsync(pending.Where(item => item.AlreadyUploaded), parallel, async (candidate, token)
                => await UploadSidecarAsync(candidate, sidecarSizes, token));

            // Everything else in the shooting's folder travels as artefacts; the media, their sidecars
            // and the trashed originals are left out.
            var shootingFolder = AssetLocations.ShootingFolder(libraryRoots, shootingAssets, shooting);
            // Every media path, every sidecar and every trashed original is listed as owned, so
            // none of them travels again as an artefact.
            List<string> artefactPaths = [.. pending.Select(candidate => candidate.LocalPath),
                .. pending.Select(candidate => candidate.SidecarPath).OfType<string>(),
                .. AssetLocations.FilesOf(trashedAssets, connectedDrives, libraryRoots, workingRoot)];
            artefacts = await UploadArtefactsAsync(shootingFolder, artefactPaths, failures, sync, cancellationToken);

            // Ensures a cancellation raised late in the artefact upload still marks the push as
            // cancelled.
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            // A cancelled upload still returns what it had; the caller then skips publishing.
            cancelled = true;
        }

        upload.Artefacts = artefacts;
        upload.Cancelled = cancelled;
        return upload;
    }

    /// <summary>
    /// Uploads one file's .xmp, unless the bucket already holds an object of the same size under its
    /// hash. A failure - a cancellation excepted - is only logged: the sidecar is an extra and does not
    /// fail the file.
    /// </summary>
    private async Task UploadSidecarAsync(PushCandidate candidate, IReadOnlyDictionary<string, long> knownSizes,
        CancellationToken cancellationToken)
    {
        if (candidate.SidecarPath is null || candidate.SidecarHash is null)
            return;

        try
        {
            var sidecarKey = RemoteStorageDefaults.ObjectKey(candidate.SidecarHash);
            // The sidecar is uploaded when the bucket lacks the key or holds it at a different
            // size.
            if (!knownSizes.TryGetValue(sidecarKey, out var size) || size != candidate.SidecarSizeBytes)
                await storage.UploadFileAsync(sidecarKey, candidate.SidecarPath, cancellationToken: cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            LogSidecarNotUploaded(candidate.SidecarPath, exception);
        }
    }

    /// <summary>
    /// Uploads every file the shooting's folder holds beyond <paramref name="ownedPaths"/>, leaving out
    /// partial downloads, the Lightroom catalogue and the Resolve project, at its path relative to the
    /// shooting's folder.
    /// </summary>
    private async Task<List<ShootingManifestArtefact>> UploadArtefactsAsync(string shootingFolder,
        IEnumerable<string> ownedPaths, List<ShootingTransferFailure> failures, Lock sync,
        CancellationToken cancellationToken)
    {
        // A shooting without a folder on disk has no artefacts.
        if (!Directory.Exists(shootingFolder))
            return [];

        // Paths are compared in full form and without regard to case, so a differently written
        // path to an owned file still matches.
        var owned = ownedPaths.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The Lightroom catalogue and the Resolve project travel on their own course, not as artefacts.
        var files = Directory.EnumerateFiles(shootingFolder, "*", SearchOption.AllDirectories)
            .Where(path => !owned.Contains(Path.GetFullPath(path)) && !PartialFiles.IsPartial(path))
            .Select(path => (RelativePath: Path.GetRelativePath(shootingFolder, path).Replace('\\', '/'), FullPath: path))
            .Where(file => !LightroomCatalogFolder.Contains(file.RelativePath)
                && !ResolveProjectFile.IsProjectFile(file.RelativePath))
            .ToList();

        // An empty list makes no call to the primitives.
        return files.Count == 0
            ? []
            : await primitives.UploadFilesAsync(files, failures, sync, cancellationToken);
    }
}

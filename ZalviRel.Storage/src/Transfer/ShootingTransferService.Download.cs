using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Storage;
using ZalviRel.Core.Storage.Transfer;
using System.Runtime.CompilerServices;

namespace ZalviRel.Storage.Transfer;

/// <summary>
/// The download of a shooting's media by its object key.
/// </summary>
public sealed partial class ShootingTransferService
{
    /// <summary>
    /// Downloads the planned files one by one.
    /// </summary>
    private async Task<PullDownload> DownloadPullAsync(ShootingManifest manifest, PullTarget target,
        PullPlan plan, IProgress<ShootingTransferProgress>? progress, CancellationToken cancellationToken)
    {
        (IReadOnlyList<string> libraryRoots, string libraryRoot, Guid localShootingId,
            _, _, string targetFolder) = target;
        (List<PullItem> work, _, _, long totalBytes) = plan;
        // The counter is boxed so the progress lambdas and the returned PullDownload share one
        // value that Interlocked can update by reference.
        var processedBytes = new StrongBox<long>(0);
        var processedFiles = 0;
        var downloaded = 0;
        var failures = new List<ShootingTransferFailure>();
        var cancelled = false;
        // Taken before the first file, so every copy recorded for this pull carries the same start
        // time.
        DateTime startedAt = DateTime.UtcNow;
        // Sized to the work list; only files that landed are added, so it can end up shorter.
        var landed = new List<AssetCopyRecord>(work.Count);

        try
        {
            foreach ((ShootingManifestAsset entry, string? restoreTo, Guid? assetId, bool bringHome) in work)
            {
                // Checked between files, so a cancellation stops at a file boundary and the files
                // already fetched are kept.
                cancellationToken.ThrowIfCancellationRequested();
                var fileName = entry.FileName + entry.FileExtension;

                // Reads the current counters each time it is called, so every report shows the
                // latest totals.
                void Report(ShootingTransferPhase phase) => progress?.Report(new ShootingTransferProgress(
                    phase, processedFiles, work.Count, Interlocked.Read(in processedBytes.Value), totalBytes, fileName));

                Report(ShootingTransferPhase.Downloading);
                try
                {
                    if (restoreTo is null)
                    {
                        // A file new to this machine: it lands in the shooting's folder, its .xmp
                        // sidecar beside it, and gets a record of its own.
                        string targetPath = await DownloadVerifiedAsync(entry, targetFolder, Report,
                            processedBytes, cancellationToken);

                        Report(ShootingTransferPhase.Registering);
                        // The record is added only after the file and its sidecar are in place, so
                        // an asset record never points at a file that did not land.
                        Guid newAssetId = await RegisterAssetAsync(entry, targetPath, libraryRoot, localShootingId, cancellationToken);
                        landed.Add(new AssetCopyRecord(newAssetId, entry.SizeBytes));
                    }
                    else
                    {
                        // A file the catalogue still knows is fetched back to where it was kept; an
                        // archived one brought home is recorded as in the home library again.
                        await RestoreVerifiedAsync(entry, restoreTo, Report, processedBytes, cancellationToken);
                        // The archive state is changed only after the file is verified in place,
                        // so an asset is never marked in the home library without its file.
                        if (bringHome)
                            await locations.SetArchiveStateAsync(assetId!.Value, StorageLocation.Home,
                                null, cancellationToken);
                        // The asset id is set on every restore item, since lost and stranded items
                        // are always built with the asset's id.
                        landed.Add(new AssetCopyRecord(assetId!.Value, entry.SizeBytes));
                    }

                    downloaded++;
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // One file's failure is recorded with its message and the loop goes on to the
                    // next file.
                    failures.Add(new ShootingTransferFailure(fileName, exception.Message));
                }

                // Counted whether the file succeeded or failed, so the progress reaches the total.
                processedFiles++;
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation stops the loop; what landed before it is still returned and recorded
            // as local copies.
            cancelled = true;
        }

        return new PullDownload
        {
            ProcessedBytes = processedBytes,
            ProcessedFiles = processedFiles,
            Downloaded = downloaded,
            Failures = failures,
            Cancelled = cancelled,
            StartedAt = startedAt,
            Landed = landed
        };
    }

    /// <summary>
    /// Fetches a file from the bucket into <paramref name="targetFolder"/> and checks it landed intact,
    /// through a side copy that only takes the file's name once verified. A file already at the plain
    /// name with the same content is kept as it is.
    /// </summary>
    private async Task<string> DownloadVerifiedAsync(ShootingManifestAsset entry, string targetFolder,
        Action<ShootingTransferPhase> report, StrongBox<long> processedBytes, CancellationToken cancellationToken)
    {
        // The .xmp first, so the naming of the media can take its pairing into account. It is fetched
        // aside and only placed once the media has its name.
        string? sidecarPartial = await DownloadSidecarAsync(entry, targetFolder, cancellationToken);
        // An error from here on removes the sidecar's side copy, so no orphan .xmp is left in the
        // folder.
        try
        {
            // The remote's name first, so a shooting lands with the names it was shot with.
            var preferredPath = Path.Combine(targetFolder, entry.FileName + entry.FileExtension);
            if (File.Exists(preferredPath))
            {
                // A file at that name with the same content is this file already.
                report(ShootingTransferPhase.Verifying);
                // Only identical content is kept; a different file at that name is never
                // overwritten and the download takes a unique name instead.
                if (await hasher.ComputeHashAsync(preferredPath, cancellationToken: cancellationToken) == entry.ContentHash)
                {
                    PlaceSidecar(sidecarPartial, preferredPath);
                    return preferredPath;
                }
            }

            // The pending sidecar is passed in so the chosen name also leaves the .xmp's name free
            // beside it.
            string targetName = MediaFileNaming.MakeUniqueMediaName(targetFolder, entry.FileName + entry.FileExtension,
                sidecarPartial is null ? [] : [new IncomingSidecar(".xmp", sidecarPartial)]);
            string targetPath = Path.Combine(targetFolder, targetName);
            // The download goes to a side name until it is verified, so a half-fetched file never
            // sits at the media's name.
            string partialPath = targetPath + ".ingestpart";

            try
            {
                await primitives.FetchVerifiedAsync(entry.ContentHash, partialPath, $"'{Path.GetFileName(targetPath)}'",
                    new DelegateProgress<long>(bytes =>
                    {
                        Interlocked.Add(ref processedBytes.Value, bytes);
                        report(ShootingTransferPhase.Downloading);
                    }),
                    () => report(ShootingTransferPhase.Verifying), cancellationToken);

                // The move has no overwrite flag, so a file that took the name in the meantime
                // makes this throw instead of being replaced.
                File.Move(partialPath, targetPath);
            }
            catch
            {
                // A failed or cancelled fetch leaves no partial file behind; the exception is
                // still passed up.
                FileCleanup.TryDelete(partialPath);
                throw;
            }

            PlaceSidecar(sidecarPartial, targetPath);

            return targetPath;
        }
        catch
        {
            // A media file that did not land leaves no sidecar behind.
            if (sidecarPartial is not null)
                FileCleanup.TryDelete(sidecarPartial);

            throw;
        }
    }

    /// <summary>
    /// Fetches a file from the bucket and checks it landed intact, over whatever is at
    /// <paramref name="targetPath"/>. As in <see cref="DownloadVerifiedAsync"/>, the .xmp is fetched
    /// first and only placed once the media is in place.
    /// </summary>
    private async Task RestoreVerifiedAsync(ShootingManifestAsset entry, string targetPath,
        Action<ShootingTransferPhase> report, StrongBox<long> processedBytes, CancellationToken cancellationToken)
    {
        var restoringFolder = Path.GetDirectoryName(targetPath);
        // The folder the catalogue recorded may be gone along with the file, so it is created
        // again.
        Directory.CreateDirectory(restoringFolder!);

        string? sidecarPartial = await DownloadSidecarAsync(entry, restoringFolder!, cancellationToken);
        string partialPath = targetPath + ".ingestpart";
        try
        {
            await primitives.FetchVerifiedAsync(entry.ContentHash, partialPath, $"'{Path.GetFileName(targetPath)}'",
                new DelegateProgress<long>(bytes =>
                {
                    Interlocked.Add(ref processedBytes.Value, bytes);
                    report(ShootingTransferPhase.Downloading);
                }),
                () => report(ShootingTransferPhase.Verifying), cancellationToken);

            // Overwriting is allowed here because this path is restored only when the plan found
            // no file there or an archived asset whose drive is not connected.
            File.Move(partialPath, targetPath, overwrite: true);
        }
        catch
        {
            // The side copy and the fetched sidecar are both removed, so a failed restore adds
            // nothing to the folder.
            FileCleanup.TryDelete(partialPath);
            // A .xmp that already landed goes with the media that did not.
            if (sidecarPartial is not null)
                FileCleanup.TryDelete(sidecarPartial);
            throw;
        }

        // Placed only after the media has its name, so the .xmp's name follows the media's final
        // name.
        PlaceSidecar(sidecarPartial, targetPath);
    }

    /// <summary>
    /// Downloads a file's .xmp sidecar aside until the file is in place, verified against its hash like
    /// the media it belongs to. A failure is non-fatal: the media still downloads alone.
    /// </summary>
    private async Task<string?> DownloadSidecarAsync(ShootingManifestAsset entry, string targetFolder,
        CancellationToken cancellationToken)
    {
        // A manifest entry without a sidecar hash had no sidecar at push time.
        if (entry.SidecarContentHash is null)
            return null;

        var fileName = entry.FileName + entry.FileExtension;
        // The side name is built from the manifest's name; PlaceSidecar later moves it to the
        // media's final name.
        var partialPath = Path.Combine(targetFolder, Path.ChangeExtension(fileName, ".xmp") + ".ingestpart");
        try
        {
            await primitives.FetchVerifiedAsync(entry.SidecarContentHash, partialPath,
                $"the sidecar of '{fileName}'", cancellationToken: cancellationToken);
            return partialPath;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            LogSidecarNotDownloaded(fileName, exception);
            return null;
        }
    }

    /// <summary>
    /// Places a downloaded sidecar beside the media it goes with, under the media's name with the .xmp
    /// extension. If it cannot be placed, the side copy is removed and the failure logged.
    /// </summary>
    private void PlaceSidecar(string? partialPath, string mediaPath)
    {
        if (partialPath is null)
            return;

        try
        {
            // Overwriting an existing .xmp here is deliberate: the sidecar belongs to the media
            // just placed.
            File.Move(partialPath, Path.ChangeExtension(mediaPath, ".xmp"), overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            FileCleanup.TryDelete(partialPath);
            LogSidecarNotPlaced(mediaPath, exception);
        }
    }
}

using ZalviRel.Core.Editing;
using ZalviRel.Core.Editing.Lightroom;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Storage;
using ZalviRel.Ingest.Folders;
using ZalviRel.Interfaces.Ingest;
namespace ZalviRel.Ingest.Import;
/// <summary>
/// Copy-move of working files and artefacts: every target is verified against a freshly computed
/// hash of its source and published only once identical, and sources are deleted only after that
/// same check — a failed or cancelled transfer never loses a file. All side effects that mutate
/// the library (asset flips, locations) are delegated to the caller; this type owns hashes,
/// sidecars and the filesystem only.
/// </summary>
internal sealed class VerifiedTransfer(IContentHasher hasher)
{
    /// <summary>An asset together with the files moving with it.</summary>
    public sealed record AssetTransfer(Asset Asset, List<PlannedFile> Files);

    /// <summary>Result of the per-file transfer loop.</summary>
    /// <param name="ProcessedFiles">Files whose bytes were verified at their target or already present.</param>
    /// <param name="Bytes">Bytes transferred.</param>
    /// <param name="Completed">Assets whose every file completed, in order.</param>
    /// <param name="Cancelled">Whether cancellation arrived, stopping the loop.</param>
    public sealed record TransferOutcome(int ProcessedFiles, long Bytes, List<AssetTransfer> Completed, bool Cancelled);

    /// <summary>
    /// Transfers all pending assets (verified copy, optional source deletion, then the caller's flip);
    /// an asset that fails is reported through <paramref name="failures"/> and the loop goes on.
    /// </summary>
    public async Task<TransferOutcome> TransferAllAsync(
        List<AssetTransfer> pending, List<string> failures, Func<Asset, Task> flipAsync,
        bool deleteSources, IProgress<WorkingMoveProgress>? progress, CancellationToken cancellationToken)
    {
        // Leftover partial files from an earlier interrupted run are removed from every target
        // folder before any copy starts.
        DeleteStalePartials(pending.SelectMany(entry => entry.Files).Select(file => Path.GetDirectoryName(file.TargetPath)!));
        int totalFiles = pending.Sum(entry => entry.Files.Count);
        int processedFiles = 0;
        long bytes = 0;
        var completed = new List<AssetTransfer>(pending.Count);
        bool cancelled = false;
        try
        {
            // Assets are handled one at a time, so a failure in one leaves the others untouched
            // and stops only that asset's remaining files.
            foreach ((Asset asset, List<PlannedFile> files) in pending)
            {
                // The token is checked between assets; cancellation during a file surfaces from
                // the hasher and ends the whole loop through the outer catch.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    foreach (PlannedFile file in files)
                    {
                        progress?.Report(new WorkingMoveProgress(processedFiles, totalFiles, Path.GetFileName(file.SourcePath)));
                        bytes += await TransferFileAsync(file, cancellationToken);
                        processedFiles++;
                    }
                    // Sources are deleted only once every file of the asset has verified, so a
                    // mid-asset failure keeps all of its sources.
                    if (deleteSources)
                    {
                        foreach (PlannedFile file in files)
                        {
                            // Sidecar deletion is best-effort, but a failed delete of a tracked
                            // source throws and marks the whole asset failed before its flip.
                            if (file.ExpectedHash is null)
                                FileCleanup.TryDelete(file.SourcePath);
                            else if (File.Exists(file.SourcePath))
                                File.Delete(file.SourcePath);
                        }
                    }
                    // The flip comes after copy and deletion, so the caller's library state never
                    // runs ahead of the files.
                    await flipAsync(asset);
                    completed.Add(new AssetTransfer(asset, files));
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // The error is recorded and the next asset continues; cancellation is excluded
                    // so that it reaches the outer handler.
                    failures.Add(asset.FileName + asset.FileExtension + ": " + exception.Message);
                }
            }
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
        }
        // Progress is forced to complete even after cancellation, so a progress bar never stays
        // half-full.
        progress?.Report(new WorkingMoveProgress(totalFiles, totalFiles, null));
        return new TransferOutcome(processedFiles, bytes, completed, cancelled);
    }

    /// <summary>Copies one planned file: tracked files are hash-verified; sidecars are raw copies.</summary>
    public Task<long> TransferFileAsync(PlannedFile file, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(file);
        return file.ExpectedHash is null
            ? CopySidecarAsync(file.SourcePath, file.TargetPath, cancellationToken)
            : CopyTrackedAsync(file.SourcePath, file.TargetPath, file.ExpectedHash, cancellationToken);
    }

    /// <summary>
    /// Ensures <paramref name="targetPath"/> holds exactly the expected content. An existing
    /// target is verified by its own hash (idempotent re-runs); otherwise the source is copied
    /// via a verified partial file that is only promoted after the hash matches.
    /// </summary>
    public async Task<long> CopyTrackedAsync(string sourcePath, string targetPath, string expectedHash, CancellationToken cancellationToken)
    {
        // An existing target counts as done only if its hash matches, which returns 0 bytes on a
        // re-run; a mismatch is never overwritten.
        if (File.Exists(targetPath))
        {
            string actual = await hasher.ComputeHashAsync(targetPath, null, cancellationToken);
            if (actual == expectedHash)
                return 0;
            throw new IOException("'" + Path.GetFileName(targetPath) + "' already exists at the destination with different content.");
        }
        // With no target and no source there is nothing to verify, and the error keeps the source
        // from being treated as moved.
        if (!File.Exists(sourcePath))
            throw new IOException("'" + Path.GetFileName(sourcePath) + "' was found neither at its source nor verified at the destination.");
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        // Writing to a side file means the real target name exists only with verified content,
        // which the existence check above relies on.
        string partialPath = targetPath + ".ingestpart";
        try
        {
            string hash = await hasher.CopyAndComputeHashAsync(sourcePath, partialPath, null, cancellationToken);
            if (hash != expectedHash)
                throw new IOException("Verification failed for '" + Path.GetFileName(sourcePath) + "': the copy does not match the expected content hash.");
            // The source timestamp is copied before publishing, so the target carries the source's
            // modification time, not the copy time.
            File.SetLastWriteTimeUtc(partialPath, File.GetLastWriteTimeUtc(sourcePath));
            // The move has no overwrite, so a target that appears concurrently makes this throw
            // instead of being replaced.
            File.Move(partialPath, targetPath);
            return new FileInfo(targetPath).Length;
        }
        catch
        {
            // Any failure, cancellation included, removes the partial file and rethrows, so no
            // unverified bytes remain.
            FileCleanup.TryDelete(partialPath);
            throw;
        }
    }

    /// <summary>
    /// Copies a sidecar: its hash is computed from the source, the copy is verified against it, and
    /// only then is it moved into place. Replaces any existing target file.
    /// </summary>
    public async Task<long> CopySidecarAsync(string sourcePath, string targetPath, CancellationToken cancellationToken)
    {
        // A missing sidecar is skipped quietly and counts as 0 bytes, unlike a tracked file.
        if (!File.Exists(sourcePath))
            return 0;
        // The source hash is computed first and compared with the hash taken while copying, so a
        // source changed during the copy fails verification.
        string expectedHash = await hasher.ComputeHashAsync(sourcePath, null, cancellationToken);
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        string partialPath = targetPath + ".ingestpart";
        try
        {
            string hash = await hasher.CopyAndComputeHashAsync(sourcePath, partialPath, null, cancellationToken);
            if (hash != expectedHash)
                throw new IOException("Verification failed for the sidecar '" + Path.GetFileName(sourcePath) + "': the copy does not match its source.");
            // Sidecars replace an existing target, since they have no recorded hash to check the
            // old copy against.
            File.Move(partialPath, targetPath, overwrite: true);
            return new FileInfo(targetPath).Length;
        }
        catch
        {
            FileCleanup.TryDelete(partialPath);
            throw;
        }
    }

    /// <summary>Result of sweeping tracked-file artefacts.</summary>
    /// <param name="Files">Artefacts moved.</param>
    /// <param name="Bytes">Bytes moved.</param>
    public sealed record SweepOutcome(int Files, long Bytes);

    /// <summary>
    /// Copies every artefact under <paramref name="sourceFolder"/> into the same relative path under
    /// <paramref name="targetFolder"/> using verified copies. Partial files, paths in
    /// <paramref name="alreadyTransferred"/> and, unless <paramref name="includeLightroomCatalog"/> is
    /// set, the Lightroom catalog are skipped. When <paramref name="deleteSources"/> is true, each
    /// source is deleted after its copy and emptied directories are removed. Anything that could not
    /// be copied is reported through <paramref name="failures"/>.
    /// </summary>
    public async Task<SweepOutcome> SweepAsync(
        string sourceFolder, string targetFolder, bool deleteSources, List<string> failures,
        CancellationToken cancellationToken, IReadOnlySet<string>? alreadyTransferred = null,
        bool includeLightroomCatalog = false)
    {
        ArgumentNullException.ThrowIfNull(failures);
        if (!Directory.Exists(sourceFolder))
            return new SweepOutcome(0, 0);
        int files = 0;
        long bytes = 0;
        // This set is keyed without regard to case, so two paths differing only in case share one
        // cleanup entry.
        var emptied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string sourcePath in EnumerateArtefacts(sourceFolder, alreadyTransferred, includeLightroomCatalog))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string targetPath = Path.Combine(targetFolder, Path.GetRelativePath(sourceFolder, sourcePath));
            try
            {
                bytes += await CopySidecarAsync(sourcePath, targetPath, cancellationToken);
                if (deleteSources)
                {
                    // The source is deleted only after CopySidecarAsync returns verified; a failed
                    // delete is tolerated and still counts as moved.
                    FileCleanup.TryDelete(sourcePath);
                    emptied.Add(Path.GetDirectoryName(sourcePath)!);
                }
                files++;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                failures.Add(Path.GetFileName(sourcePath) + ": " + exception.Message);
            }
        }
        // Deeper paths are handled first, so child folders are removed before their parents are
        // checked.
        foreach (string directory in emptied.OrderByDescending(path => path.Length))
            LibraryFolders.DeleteEmptyDirectoriesUpward(directory, sourceFolder);
        return new SweepOutcome(files, bytes);
    }

    /// <summary>
    /// Enumerates all files under <paramref name="folder"/>, hidden ones included, except partial
    /// files, paths in <paramref name="owned"/> and, unless <paramref name="includeLightroomCatalog"/>
    /// is set, files of the Lightroom catalog.
    /// </summary>
    public static IEnumerable<string> EnumerateArtefacts(string folder, IReadOnlySet<string>? owned, bool includeLightroomCatalog = false)
    {
        if (!Directory.Exists(folder))
            yield break;
        // Setting AttributesToSkip to None includes hidden and system files, which are skipped by
        // default.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.None
        };
        foreach (string path in Directory.EnumerateFiles(folder, "*", options))
        {
            if (PartialFiles.IsPartial(path))
                continue;
            // Paths are normalised to full form, so the set must hold full paths to match.
            if (owned?.Contains(Path.GetFullPath(path)) == true)
                continue;
            if (!includeLightroomCatalog && LightroomCatalogFolder.Contains(Path.GetRelativePath(folder, path)))
                continue;
            yield return path;
        }
    }

    /// <summary>Plans the source/target file pairs for one asset: original, sidecars and the edited variant.</summary>
    public static List<PlannedFile> PlanFiles(Asset asset, string sourceRoot, string targetRoot)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // Relative paths are stored with '/' and are converted to this platform's separator before
        // combining.
        string name = asset.RelativePath.Replace('/', Path.DirectorySeparatorChar);
        var files = new List<PlannedFile>(3)
        {
            new PlannedFile(Path.GetFullPath(Path.Combine(sourceRoot, name)), Path.GetFullPath(Path.Combine(targetRoot, name)), asset.ContentHash)
        };
        string sourcePath = files[0].SourcePath;
        string targetFolder = Path.GetDirectoryName(files[0].TargetPath)!;
        // Sidecars land beside the original's target folder under their own file name and carry no
        // hash, so they take the sidecar copy path.
        foreach (string sidecar in MediaSidecars.FindAll(sourcePath))
            files.Add(new PlannedFile(sidecar, Path.Combine(targetFolder, Path.GetFileName(sidecar)), null));
        // An edited variant is planned only when both its path and its hash are known.
        if (asset is not null && asset.EditedRelativePath is { } editedRelative && asset.EditedContentHash is { } editedHash)
        {
            string editedName = editedRelative.Replace('/', Path.DirectorySeparatorChar);
            files.Add(new PlannedFile(
                Path.GetFullPath(Path.Combine(sourceRoot, editedName)),
                Path.GetFullPath(Path.Combine(targetRoot, editedName)),
                editedHash));
        }
        return files;
    }

    /// <summary>Total bytes for a progress denominator; partial files are excluded.</summary>
    public static long FolderBytes(string folder, bool includeLightroomCatalog = false)
    {
        if (!Directory.Exists(folder))
            return 0;
        long total = 0;
        foreach (string path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
        {
            if (PartialFiles.IsPartial(path))
                continue;
            if (!includeLightroomCatalog && LightroomCatalogFolder.Contains(Path.GetRelativePath(folder, path)))
                continue;
            // Files that vanish or deny access while sizing are left out, as the total only drives
            // progress.
            try
            {
                total += new FileInfo(path).Length;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
        return total;
    }

    /// <summary>Deletes leftover partial files in the given directories.</summary>
    public static void DeleteStalePartials(IEnumerable<string> targetDirectories)
    {
        foreach (string directory in targetDirectories.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(directory))
                continue;
            // The search is not recursive; only the given directories are cleaned.
            foreach (string stale in Directory.EnumerateFiles(directory, "*.ingestpart"))
                FileCleanup.TryDelete(stale);
        }
    }
}

/// <summary>One source-to-target file of a transfer; <paramref name="ExpectedHash"/> is null for untracked sidecar copies.</summary>
internal sealed record PlannedFile(string SourcePath, string TargetPath, string? ExpectedHash);

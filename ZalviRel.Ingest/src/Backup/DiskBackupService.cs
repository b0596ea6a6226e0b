/*
 * Backs up the catalogued media of this machine onto a disk and records that disk as a copy.
 * PlanAsync and RunAsync both start with SurveyAsync. It resolves the target and the source roots
 * and refuses unusable targets. It expands each Home and Working asset into its file, its sidecars
 * and its edited file, and adds uncatalogued artefacts from the same folders. It then gives every
 * file a BackupSource through Decide. RunAsync walks those items in order through WriteOneAsync
 * and tallies the outcomes. It then books complete assets, writes catalog.json, a dump and a
 * report, and does so even after cancellation. The Survey record is never mutated, only replaced
 * through `with`.
 */
namespace ZalviRel.Ingest.Backup;

using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Storage;
using ZalviRel.Core.Storage.DiskBackup;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Ingest.Import;
using ZalviRel.Interfaces.Archive;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Storage;
using ZalviRel.Interfaces.Storage.Backup;

/// <summary>
/// Runs a <see cref="DiskBackupPlan"/> against a plugged-in disk: copies what is missing from local
/// disk first and from the bucket second, verifies what is already there, and writes a catalog
/// export, a catalog dump and a report onto the disk.
/// </summary>
/// <remarks>
/// The only change made to the catalog is recording the copies made on the disk through
/// <see cref="IAssetLocationRepository.RegisterCopiesAsync"/>.
/// </remarks>
public sealed partial class DiskBackupService(
        IAssetLocationRepository assets,
        IAssetBinRepository bin,
        IShootingRepository shootings,
        IClientRepository clients,
        IProjectRepository projects,
        ISettingsRepository settings,
        IRemoteStorage remoteStorage,
        ICatalogDumpSource catalogDump,
        IArchiveDriveScanner driveScanner,
        IContentHasher hasher)
    : IDiskBackupService
{
    /// <summary>
    /// Built from the same hasher that DownloadAsync uses, and shared by every tracked and sidecar
    /// copy in a run.
    /// </summary>
    private readonly VerifiedTransfer _transfers = new(hasher);
    /// <summary>
    /// Shared by every catalog.json export; indented so the file reads by eye.
    /// </summary>
    private static readonly JsonSerializerOptions CatalogJson = new() { WriteIndented = true };

    /// <inheritdoc />
    public async Task<DiskBackupPlan> PlanAsync(
        string targetRoot,
        bool verify = false,
        CancellationToken cancellationToken = default)
    {
        // Runs the same survey as RunAsync and drops everything except the plan. It still creates
        // the target directory, because SurveyAsync uses that creation as its writability test.
        DiskBackupPlan plan;
        Survey survey;
        (plan, survey) = await SurveyAsync(targetRoot, verify, cancellationToken);
        return plan;
    }

    /// <inheritdoc />
    public async Task<DiskBackupResult> RunAsync(
        string targetRoot,
        bool verify = false,
        IProgress<DiskBackupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Set only by the outer cancellation handler. It decides whether the closing steps ignore
        // the caller's token.
        var cancelled = false;
        DiskBackupPlan plan;
        Survey survey;

        (plan, survey) = await SurveyAsync(targetRoot, verify, cancellationToken);
        if (!plan.CanRun)
        {
            // A refused plan writes nothing on the disk: no copies, catalog, dump or report.
            return new DiskBackupResult(0, 0, 0, 0, [], [], false, false, verify, plan.Refusal);
        }

        var failures = new List<string>();
        var missing = new List<string>();
        var files = 0;
        var fromBucket = 0;
        var verified = 0;
        var bytes = 0L;
        // Asset ids of which at least one file did not reach the disk. BookCopiesAsync leaves
        // these out, so an asset is booked only when all its items succeeded.
        var incomplete = new HashSet<Guid>();
        // Doubles as the loop index, so the cancellation handler knows which item was in progress.
        var cancelledAt = 0;
        // Taken before any copy and passed to BookCopiesAsync as the time the copies were made.
        var startedAt = DateTime.UtcNow;

        // Artefacts carry no asset id and are never booked, so their failures change nothing here.
        void Incomplete(BackupItem item)
        {
            if (item.AssetId is { } id)
            {
                incomplete.Add(id);
            }
        }

        try
        {
            for (; cancelledAt < survey.Items.Count; cancelledAt++)
            {
                var item = survey.Items[cancelledAt];
                // Checked before each item, so cancellation lands between files unless a copy
                // itself observes the token.
                cancellationToken.ThrowIfCancellationRequested();

                // Skipped without a progress report. Not counted in files or bytes either, since
                // plan.Files excludes these items.
                if (item.Source == BackupSource.AlreadyThere)
                {
                    continue;
                }

                // Done is files plus verified, which matches plan.Files (Disk + Bucket + Verify).
                // The bar can still stop short when items go missing or fail.
                progress?.Report(new DiskBackupProgress(
                    files + verified, plan.Files, bytes, plan.Bytes, Path.GetFileName(item.TargetPath)));

                try
                {
                    // Null means nothing was written: either a Nowhere item, or a bucket download
                    // that failed with something other than an IOException.
                    var written = await WriteOneAsync(item, cancellationToken);
                    switch (written)
                    {
                        case null:
                            // Reported missing, so a run that left a file is not called a success.
                            missing.Add(item.RelativePath);
                            Incomplete(item);
                            continue;

                        // Verified files add to the count but not to bytes, because their planned
                        // size is zero.
                        case not null when item.Source == BackupSource.Verify:
                            verified++;
                            continue;

                        // Disk and Bucket writes, so the report can split the file count by
                        // source.
                        default:
                            bytes += written.Value;
                            files++;
                            if (item.Source == BackupSource.Bucket)
                            {
                                fromBucket++;
                            }

                            continue;
                    }
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    failures.Add(item.RelativePath + ": " + error.Message);
                    Incomplete(item);
                }
            }
        }
        catch (OperationCanceledException)
        {
            cancelled = true;

            // Marks the item in progress and every later one incomplete, including later
            // AlreadyThere items. For example, with ten items and cancellation during index 3,
            // items 3 to 9 are marked, and their assets are not booked.
            foreach (var rest in survey.Items.Skip(cancelledAt))
            {
                Incomplete(rest);
            }
        }

        // After cancellation the closing steps run with no token, so the disk still gets its
        // catalog, dump and report.
        var finishing = cancelled ? CancellationToken.None : cancellationToken;

        // Runs before the catalog and report, using only what the loop left out of incomplete.
        await BookCopiesAsync(survey, incomplete, startedAt, finishing);

        await WriteCatalogAsync(survey, finishing);
        var dump = await TryWriteDumpAsync(survey.TargetRoot, finishing);

        // Built before the report so the report can show whether the dump was written.
        var result = new DiskBackupResult(
            files, bytes, fromBucket, verified, missing, failures, dump, cancelled, verify, DiskBackupRefusal.None);
        await WriteReportAsync(survey, plan, result, finishing);

        // A final report with no file name marks the end, even when cancelled.
        progress?.Report(new DiskBackupProgress(files + verified, plan.Files, bytes, plan.Bytes, null));
        return result;
    }

    /// <summary>
    /// Measures a run onto <paramref name="targetRoot"/> without writing a file: every catalogued
    /// file and every artefact beside them, each decided against the disk, the local roots and the
    /// bucket. A refused plan comes back with what was measured up to the refusal.
    /// </summary>
    private async Task<PlannedSurvey> SurveyAsync(string targetRoot, bool verify, CancellationToken cancellationToken)
    {
        // A blank or missing setting leaves the survey with library roots only.
        var working = await settings.GetValueAsync("WorkingRoot", cancellationToken);
        // Items and Assets start empty. They are filled by the `with` steps further down.
        var survey = new Survey(
            Path.GetFullPath(targetRoot),
            [.. (await settings.GetLibraryRootsAsync(cancellationToken)).Select(Path.GetFullPath)],
            string.IsNullOrWhiteSpace(working) ? null : Path.GetFullPath(working),
            [],
            []);

        // A target inside a root it backs up would copy the backup into itself on the next run.
        if (survey.SourceRoots.Any(root => SourcePaths.IsUnder(survey.TargetRoot, root)))
        {
            // Refused before the disk is touched, with an all-zero plan.
            return new PlannedSurvey(Empty(DiskBackupRefusal.TargetInsideLibrary), survey);
        }

        // Any of the listed errors means the target cannot be used; other exceptions propagate to
        // the caller.
        try
        {
            // Creating the target doubles as the writability test.
            Directory.CreateDirectory(survey.TargetRoot);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Reports nothing measured, because no file is listed before this point.
            return new PlannedSurvey(Empty(DiskBackupRefusal.TargetNotUsable), survey);
        }

        // The files this machine holds: the library and working storage. Archived assets already
        // sit on their archive drives.
        var catalog = (await assets.GetByStorageLocationAsync(StorageLocation.Home, cancellationToken))
            .Concat(await assets.GetByStorageLocationAsync(StorageLocation.Working, cancellationToken))
            .Where(asset => asset.RelativePath is not null)
            .ToList();
        // Trashed assets are not backed up. They only widen the set of files and folders the
        // artefact scan knows about.
        var trashed = await bin.GetTrashedAsync(cancellationToken);
        // The artefact scan below needs these planned files first, to know which files are already
        // accounted for.
        var planned = catalog.SelectMany(asset => PlanFilesOf(asset, survey.SourceRoots)).ToList();
        planned.AddRange(PlanArtefactsOf(catalog, trashed, planned, survey.SourceRoots, cancellationToken));

        // Bucket sizes must be present in the survey before Decide reads them, hence two separate
        // `with` steps in this order.
        survey = survey with { Assets = catalog, RemoteSizes = await RemoteSizesAsync(planned, cancellationToken) };
        survey = survey with { Items = [.. planned.Select(file => Decide(file, survey, verify))] };

        // Evaluated against the final survey, because the local function captures the variable
        // rather than its value.
        int Count(BackupSource source) => survey.Items.Count(item => item.Source == source);
        // Only Disk and Bucket items move bytes. Verify items are planned at zero, and
        // AlreadyThere items are not transferred.
        var bytes = survey.Items.Where(item => item.Source is BackupSource.Disk or BackupSource.Bucket).Sum(item => item.SizeBytes);
        // A target whose volume cannot be found counts as having no free space.
        var available = SourcePaths.FindVolume(survey.TargetRoot)?.AvailableFreeSpace ?? 0;
        // The file count includes Verify items, so it matches what RunAsync reports as progress.
        var plan = new DiskBackupPlan(
            DiskBackupRefusal.None,
            Count(BackupSource.Disk) + Count(BackupSource.Bucket) + Count(BackupSource.Verify),
            bytes,
            Count(BackupSource.Disk),
            Count(BackupSource.Bucket),
            Count(BackupSource.Nowhere),
            Count(BackupSource.AlreadyThere),
            available);

        if (survey.Items.Count == 0)
        {
            // Only a survey with no files at all is refused. A disk where every file is already
            // there still passes and runs.
            return new PlannedSurvey(plan with { Refusal = DiskBackupRefusal.NothingToBackUp }, survey);
        }

        // For example, 5,000,000,000 bytes to copy against 4,000,000,000 free gives
        // NotEnoughSpace. Equal values still run.
        return new PlannedSurvey(bytes > available ? plan with { Refusal = DiskBackupRefusal.NotEnoughSpace } : plan, survey);
    }

    /// <summary>
    /// The bucket's sizes of the planned files' objects; empty when no bucket is configured or it
    /// cannot be reached, so nothing is planned from it.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, long>> RemoteSizesAsync(
        IReadOnlyList<PlannedBackupFile> planned, CancellationToken cancellationToken)
    {
        // No bucket configuration means no Bucket items, because Decide finds no sizes.
        if (await remoteStorage.GetSettingsAsync(cancellationToken) is not { IsConfigured: true })
        {
            return new Dictionary<string, long>();
        }

        try
        {
            // Only hashed files have objects: sidecars and artefacts drop out, and duplicate
            // hashes are asked for once.
            return await remoteStorage.GetSizesAsync(
                [.. planned.Select(file => file.ContentHash).OfType<string>().Distinct(StringComparer.Ordinal).Select(RemoteStorageDefaults.ObjectKey)],
                cancellationToken);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Failures count as an unreachable bucket, unless cancellation was requested, in which
            // case the exception propagates.
            return new Dictionary<string, long>();
        }
    }

    /// <summary>
    /// Records the disk as a copy of every asset on it whose files were all written or already
    /// there, when the disk lies on a known archive drive.
    /// </summary>
    private async Task BookCopiesAsync(
        Survey survey, HashSet<Guid> incomplete, DateTime at, CancellationToken cancellationToken)
    {
        // On a platform without drive scanning, the copies are still written but never booked.
        if (!driveScanner.IsSupported)
        {
            return;
        }

        // The first connected archive target whose root contains the backup folder. A disk that is
        // not a known target is not booked.
        var drive = (await driveScanner.GetConnectedTargetsAsync(cancellationToken))
            .FirstOrDefault(candidate => SourcePaths.IsUnder(survey.TargetRoot, candidate.RootPath));
        if (drive is null)
        {
            return;
        }

        // An asset with several items is booked once, and only when none of its items is in
        // incomplete.
        var copies = survey.Items.Select(item => item.AssetId)
            .OfType<Guid>()
            .Distinct()
            .Where(id => !incomplete.Contains(id))
            .Select(id => new AssetCopyRecord(id))
            .ToList();

        await assets.RegisterCopiesAsync(Core.Enums.Assets.AssetCopyKind.ArchiveDrive, drive.TargetId, copies, at, cancellationToken);
    }

    /// <summary>
    /// Every file one catalogued file is: the file itself, the sidecars that belong to it, and the
    /// edited component when there is one.
    /// </summary>
    private static IEnumerable<PlannedBackupFile> PlanFilesOf(Asset asset, IReadOnlyList<string> sourceRoots)
    {
        // Size zero here; Decide works out the real expected size from the local file or the
        // bucket.
        yield return new PlannedBackupFile(asset.RelativePath, asset.ContentHash, 0, asset.Id);

        // Sidecars are looked up next to the first root that holds the file, falling back to the
        // first root.
        var (root, local) = FirstExisting(sourceRoots, asset.RelativePath);
        foreach (var sidecar in MediaSidecars.FindAll(local))
        {
            // Relative to the root the file was found in, with forward slashes like the catalog's
            // paths.
            var relative = Path.GetRelativePath(root, sidecar).Replace(Path.DirectorySeparatorChar, '/');
            // Sidecars have no hash, so Decide judges them by size and age and copies them
            // untracked.
            yield return new PlannedBackupFile(relative, null, new FileInfo(sidecar).Length, asset.Id);
        }

        // Planned only when the catalog has both the edited path and its hash.
        if (asset is { EditedRelativePath: { } edited, EditedContentHash: { } hash })
        {
            yield return new PlannedBackupFile(edited, hash, 0, asset.Id);
        }
    }

    /// <summary>
    /// The files in the catalog's folders that no planned file accounts for.
    /// </summary>
    /// <remarks>
    /// A trashed asset still owns its own file and its sidecars, so those are not counted as
    /// artefacts either.
    /// </remarks>
    private static IEnumerable<PlannedBackupFile> PlanArtefactsOf(
        IReadOnlyList<Asset> catalog,
        IReadOnlyList<Asset> trashed,
        IReadOnlyList<PlannedBackupFile> planned,
        IReadOnlyList<string> sourceRoots,
        CancellationToken cancellationToken)
    {
        // Every planned file's full path under every root, case-insensitive, so a file owned under
        // one root is owned under all of them.
        var owned = sourceRoots.SelectMany(root =>
                planned.Select(file => Path.GetFullPath(Path.Combine(
                    root, file.RelativePath.Replace('/', Path.DirectorySeparatorChar)))))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Trashed assets and their sidecars are added, so the scan does not report them as
        // artefacts.
        foreach (var root in sourceRoots)
        {
            foreach (var asset in trashed.Where(gone => gone.RelativePath is not null))
            {
                var path = Path.GetFullPath(Path.Combine(
                    root, asset.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
                owned.UnionWith(MediaSidecars.WithSidecars(path));
            }
        }

        // Only the folders of catalogued or trashed assets are scanned. Assets at the top of a
        // root give an empty folder and are skipped, so root-level files never become artefacts.
        var folders = catalog.Concat(trashed).Where(asset => asset.RelativePath is not null)
            .Select(asset => Path.GetDirectoryName(asset.RelativePath.Replace('/', Path.DirectorySeparatorChar)))
            .OfType<string>().Where(folder => folder.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // The same relative path found under two roots is planned once, from the first root in
        // SourceRoots order.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in sourceRoots)
        {
            foreach (var folder in folders)
            {
                // Checked per folder; it throws while AddRange in SurveyAsync is enumerating this
                // method.
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var file in VerifiedTransfer.EnumerateArtefacts(Path.Combine(root, folder), owned, false))
                {
                    var relative = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');
                    if (seen.Add(relative))
                    {
                        // No hash and no asset id, so artefacts are copied untracked and never
                        // booked.
                        yield return new PlannedBackupFile(relative, null, 0);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Roots are tried in SourceRoots order, library roots first, so a file present in both places
    /// is read from the library.
    /// </summary>
    private static ExistingSource FirstExisting(IReadOnlyList<string> roots, string relativePath)
    {
        var native = relativePath.Replace('/', Path.DirectorySeparatorChar);
        foreach (var root in roots)
        {
            var candidate = Path.GetFullPath(Path.Combine(root, native));
            if (File.Exists(candidate))
            {
                return new ExistingSource(root, candidate);
            }
        }

        // When nothing anywhere has it the first root is the one that the plan reports as missing.
        return new ExistingSource(roots[0], Path.GetFullPath(Path.Combine(roots[0], native)));
    }

    /// <summary>
    /// The order of the checks is the rule: verify, already there, local disk, bucket, then
    /// nowhere. Expected size is the local file's length, else the bucket object's size, else zero
    /// for unknown.
    /// </summary>
    private static BackupItem Decide(PlannedBackupFile file, Survey survey, bool verify)
    {
        var native = file.RelativePath.Replace('/', Path.DirectorySeparatorChar);
        var target = Path.GetFullPath(Path.Combine(survey.TargetRoot, native));
        var local = FirstExisting(survey.SourceRoots, file.RelativePath).Path;
        var expectedSize = File.Exists(local)
            ? new FileInfo(local).Length
            : file.ContentHash is not null && survey.RemoteSizes.TryGetValue(RemoteStorageDefaults.ObjectKey(file.ContentHash), out var remote)
                ? remote
                : 0;

        // Only hashed files already on the target are verified. Sidecars and artefacts fall
        // through to the size and age check even in verify mode.
        if (verify && file.ContentHash is not null && File.Exists(target))
        {
            return new BackupItem(file.RelativePath, target, local, file.ContentHash, 0, BackupSource.Verify, file.AssetId);
        }

        if (File.Exists(target))
        {
            // An unknown expected size accepts any existing target. Otherwise sizes must match:
            // local 2,000,000 bytes against a target of 1,999,000 falls through and is copied
            // again.
            if (expectedSize == 0 || new FileInfo(target).Length == expectedSize)
            {
                // A file with no recorded hash cannot be compared against anything later, so an
                // existing copy of it is kept only when it is at least as new as the local one.
                if (file.ContentHash is not null || NotOlderThanSource(target, local))
                {
                    // Sized from the target because nothing is transferred; this size is not added
                    // to the plan's bytes.
                    return new BackupItem(file.RelativePath, target, local, file.ContentHash, new FileInfo(target).Length, BackupSource.AlreadyThere, file.AssetId);
                }
            }
        }

        // A local file is preferred over the bucket even when both have it.
        if (File.Exists(local))
        {
            return new BackupItem(file.RelativePath, target, local, file.ContentHash, new FileInfo(local).Length, BackupSource.Disk, file.AssetId);
        }

        // Needs both a hash and a size reported by the bucket; an empty RemoteSizes sends hashed
        // files without a local copy to Nowhere.
        if (file.ContentHash is { } hash && survey.RemoteSizes.TryGetValue(RemoteStorageDefaults.ObjectKey(hash), out var size))
        {
            return new BackupItem(file.RelativePath, target, local, hash, size, BackupSource.Bucket, file.AssetId);
        }

        // Kept in the items so RunAsync reports it as missing and leaves its asset unbooked.
        return new BackupItem(file.RelativePath, target, local, file.ContentHash, 0, BackupSource.Nowhere, file.AssetId);
    }

    /// <summary>
    /// True when there is no local file. Otherwise the target may be up to two seconds older: a
    /// target at 10:00:00 against a local file at 10:00:01.5 is kept.
    /// </summary>
    private static bool NotOlderThanSource(string targetPath, string localPath) =>
        !File.Exists(localPath)
        || File.GetLastWriteTimeUtc(targetPath) >= File.GetLastWriteTimeUtc(localPath) - TimeSpan.FromSeconds(2);

    /// <summary>
    /// Null tells RunAsync the file is missing; a number is the bytes written. AlreadyThere never
    /// reaches here from RunAsync, which skips those items first.
    /// </summary>
    private async Task<long?> WriteOneAsync(BackupItem item, CancellationToken cancellationToken) => item.Source switch
    {
        BackupSource.AlreadyThere => 0,
        BackupSource.Verify => await _transfers.CopyTrackedAsync(
            item.LocalPath, item.TargetPath, item.ContentHash, cancellationToken),
        BackupSource.Nowhere => null,
        BackupSource.Disk when item.ContentHash is { } hash => await _transfers.CopyTrackedAsync(
            item.LocalPath, item.TargetPath, hash, cancellationToken),
        BackupSource.Disk => await _transfers.CopySidecarAsync(item.LocalPath, item.TargetPath, cancellationToken),
        BackupSource.Bucket => await DownloadAsync(item, cancellationToken),
        _ => null,
    };

    /// <summary>
    /// Bucket items always carry a hash, because Decide picks Bucket only for hashed files.
    /// </summary>
    private async Task<long?> DownloadAsync(BackupItem item, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(item.TargetPath)!);
        // The download lands beside the target and replaces it only after its hash matches, so the
        // final path never holds unchecked content.
        var partial = item.TargetPath + ".ingestpart";
        try
        {
            await remoteStorage.DownloadFileAsync(RemoteStorageDefaults.ObjectKey(item.ContentHash!), partial, null, cancellationToken);
            // A mismatch raises an IOException, which deletes the partial file and is reported by
            // RunAsync as a failure.
            if (await hasher.ComputeHashAsync(partial, null, cancellationToken) != item.ContentHash)
            {
                throw new IOException(
                    $"'{Path.GetFileName(item.TargetPath)}' came back from the bucket with different content.");
            }

            // Overwrites a target that existed but failed the size or age check.
            File.Move(partial, item.TargetPath, overwrite: true);
            return new FileInfo(item.TargetPath).Length;
        }
        catch (OperationCanceledException)
        {
            // Removes the partial file and rethrows, so RunAsync stops the loop.
            FileCleanup.TryDelete(partial);
            throw;
        }
        catch (IOException)
        {
            // Rethrown so the item is listed under failures rather than missing.
            FileCleanup.TryDelete(partial);
            throw;
        }
        catch (Exception error) when (error is not OperationCanceledException and not IOException)
        {
            // Any other download error is reported as missing, the same as a file found nowhere.
            FileCleanup.TryDelete(partial);
            return null;
        }
    }

    private async Task WriteCatalogAsync(Survey survey, CancellationToken cancellationToken)
    {
        // The three queries run concurrently; after WhenAll, awaiting each task again only reads
        // its result.
        var clientsTask = clients.GetAllAsync(cancellationToken);
        var projectsTask = projects.GetAllAsync(cancellationToken);
        var shootingsTask = shootings.GetAllAsync(cancellationToken);
        await Task.WhenAll(clientsTask, projectsTask, shootingsTask);

        // The assets come from the survey, so the export lists exactly the Home and Working assets
        // that were planned.
        var catalog = new
        {
            ExportedAt = DateTime.UtcNow,
            Host = HostIdentity.Name,
            Clients = (await clientsTask).Select(client => new { client.Id, client.Name }),
            Projects = (await projectsTask).Select(project => new { project.Id, project.Title, project.ClientId }),
            Shootings = (await shootingsTask).Select(shooting => new
            {
                shooting.Id,
                shooting.Title,
                shooting.Description,
                shooting.Location,
                shooting.ProductionDate,
                shooting.ClientId,
                shooting.ProjectId,
            }),
            Assets = survey.Assets.Select(asset => new
            {
                asset.Id,
                asset.ShootingId,
                asset.RelativePath,
                asset.ContentHash,
                asset.FileName,
                asset.FileExtension,
                Kind = AssetKind.Of(asset).ToString(),
                EditorPick = asset.EditorPick?.ToString(),
                asset.Rating,
                asset.ColorLabel,
                asset.StorageLocation,
                asset.DateTaken,
                asset.CameraModel,
                asset.LensModel,
                asset.EditedRelativePath,
            }),
        };

        // File.Create replaces a catalog.json left by an earlier run.
        var path = Path.Combine(survey.TargetRoot, "catalog.json");
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, catalog, CatalogJson, cancellationToken);
    }

    private async Task<bool> TryWriteDumpAsync(string targetRoot, CancellationToken cancellationToken)
    {
        try
        {
            // The result's dump flag comes from here; false also covers a source that declined to
            // write.
            return await catalogDump.TryWriteDumpAsync(Path.Combine(targetRoot, "catalog.dump"), cancellationToken);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Any failure other than cancellation only marks the dump as not written, so the
            // report still gets written.
            return false;
        }
    }

    private static async Task WriteReportAsync(
        Survey survey, DiskBackupPlan plan, DiskBackupResult result, CancellationToken cancellationToken)
    {
        var report = new StringBuilder();
        // Local time here, unlike the UTC times used for booking and the catalog export.
        report.AppendLine(CultureInfo.InvariantCulture, $"ingest.studio backup — {DateTime.Now:yyyy-MM-dd HH:mm}");
        report.AppendLine(CultureInfo.InvariantCulture, $"Host: {HostIdentity.Name}");
        report.AppendLine();
        report.AppendLine(CultureInfo.InvariantCulture, $"Files written    : {result.Files} ({result.Bytes} bytes)");
        // Derived rather than counted: for example, 12 files written with 5 from the bucket gives
        // 7.
        report.AppendLine(CultureInfo.InvariantCulture, $"  from this disk : {result.Files - result.FromBucket}");
        report.AppendLine(CultureInfo.InvariantCulture, $"  from the bucket: {result.FromBucket}");
        if (result.Verify)
        {
            report.AppendLine(CultureInfo.InvariantCulture, $"Checked          : {result.Verified} file(s) against the catalog");
            // In verify mode every hashed file already on the disk became a Verify item, so the
            // remaining AlreadyThere items are the ones without a hash.
            report.AppendLine(CultureInfo.InvariantCulture, $"Not checked      : {plan.AlreadyThere} (no hash in the catalog)");
        }
        else
        {
            report.AppendLine(CultureInfo.InvariantCulture, $"Already present  : {plan.AlreadyThere}");
        }

        report.AppendLine(CultureInfo.InvariantCulture, $"Catalog dump     : {(result.CatalogDump ? "yes" : "NO")}");
        report.AppendLine(CultureInfo.InvariantCulture, $"Cancelled        : {(result.Cancelled ? "yes" : "no")}");
        report.AppendLine();

        if (result.Missing.Count > 0)
        {
            // Holds both Nowhere items and bucket downloads that failed with something other than
            // an IOException.
            report.AppendLine(CultureInfo.InvariantCulture, $"NOT ON THIS DISK — neither on the machine nor in the bucket ({result.Missing.Count}):");
            foreach (var path in result.Missing)
            {
                report.AppendLine(CultureInfo.InvariantCulture, $"  {path}");
            }

            report.AppendLine();
        }

        if (result.Failures.Count > 0)
        {
            report.AppendLine(CultureInfo.InvariantCulture, $"FAILED ({result.Failures.Count}):");
            foreach (var failure in result.Failures)
            {
                report.AppendLine(CultureInfo.InvariantCulture, $"  {failure}");
            }
        }

        // Replaces any earlier report on the disk.
        await File.WriteAllTextAsync(Path.Combine(survey.TargetRoot, "backup-report.txt"), report.ToString(), cancellationToken);
    }

    /// <summary>
    /// A refusal with every count zero, used before anything has been measured.
    /// </summary>
    private static DiskBackupPlan Empty(DiskBackupRefusal refusal) =>
        new(refusal, 0, 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// Path is where the file would sit under Root, even when it does not exist there.
    /// </summary>
    private sealed record ExistingSource(string Root, string Path);

    /// <summary>
    /// Lets PlanAsync return only the plan while RunAsync keeps the items.
    /// </summary>
    private sealed record PlannedSurvey(DiskBackupPlan Plan, Survey Survey);

    /// <summary>
    /// Everything the catalog knows about one restorable file, before it is worth reading from any
    /// particular place.
    /// </summary>
    private sealed record PlannedBackupFile(string RelativePath, string? ContentHash, long SizeBytes, Guid? AssetId = null);

    /// <summary>
    /// AlreadyThere is skipped by a run, Verify is re-checked against its hash, Disk and Bucket are
    /// copied from there, and Nowhere is reported missing.
    /// </summary>
    private enum BackupSource { AlreadyThere, Verify, Disk, Bucket, Nowhere }

    /// <summary>
    /// SizeBytes depends on Source: the target's length for AlreadyThere, the local length for
    /// Disk, the bucket size for Bucket, and zero for Verify and Nowhere.
    /// </summary>
    private sealed record BackupItem(
        string RelativePath,
        string TargetPath,
        string LocalPath,
        string? ContentHash,
        long SizeBytes,
        BackupSource Source,
        Guid? AssetId);

    /// <summary>
    /// Replaced through `with` as SurveyAsync fills it, never changed in place.
    /// </summary>
    private sealed record Survey(
        string TargetRoot,
        IReadOnlyList<string> LibraryRoots,
        string? WorkingRoot,
        IReadOnlyList<BackupItem> Items,
        IReadOnlyList<Asset> Assets)
    {
        /// <summary>
        /// Keyed by the object key made from a content hash, not by the hash itself.
        /// </summary>
        public IReadOnlyDictionary<string, long> RemoteSizes { get; init; } =
            new Dictionary<string, long>();

        /// <summary>
        /// The library roots, followed by the working root when there is one.
        /// </summary>
        public IReadOnlyList<string> SourceRoots =>
            WorkingRoot is null ? LibraryRoots : [.. LibraryRoots, WorkingRoot];
    }
}

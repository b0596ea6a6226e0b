using ZalviRel.Core.Configuration;
using ZalviRel.Core.Editing;
using ZalviRel.Core.Editing.Lightroom;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Ingest.Relocation;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Storage;
using ZalviRel.Ingest.Import;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Repositories.Hosts;
using ZalviRel.Core.Models.Hosts;

namespace ZalviRel.Ingest.Folders;

/// <summary>
/// Moves a whole root — the library or the working store — to another folder, <b>wholesale</b>: every shooting's cargo
/// folder, the offline folder and every file in any of them. Renaming a folder is one operation no matter how many files
/// are inside it, so on one volume the folders are renamed; otherwise everything is copied and verified.
/// <para>
/// A cancelled or failed move never takes the setting over: the renames are put back, and the copy branch writes the new
/// root only once the whole transfer and the sweep have finished cleanly. Only then are the copied sources removed, so an
/// interrupted copy leaves the setting pointing at the old root, and running it again finishes the job.
/// </para>
/// </summary>
public sealed class RootRelocationService : IRootRelocationService
{
    private readonly IAssetLocationRepository _assets;
    private readonly IShootingRepository _shootings;
    private readonly ISettingsRepository _settings;
    private readonly IHostInventoryRepository _hostInventory;
    private readonly VerifiedTransfer _transfers;

    public RootRelocationService
    (
        IAssetLocationRepository assets,
        IShootingRepository shootings,
        ISettingsRepository settings,
        IHostInventoryRepository hostInventory,
        IContentHasher hasher
    )
    {
        _assets        = assets;
        _shootings     = shootings;
        _settings      = settings;
        _hostInventory = hostInventory;
        _transfers     = new VerifiedTransfer(hasher);
    }

    /// <inheritdoc />
    public async Task<RootRelocationPlan> PlanAsync(RootKind kind, string targetRoot, CancellationToken cancellationToken = default)
    {
        var (plan, _) = await SurveyAsync(kind, targetRoot, cancellationToken);
        return plan;
    }

    /// <inheritdoc />
    public async Task<RootRelocationResult> MoveAsync(RootKind kind, string targetRoot, IProgress<WorkingMoveProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var (plan, survey) = await SurveyAsync(kind, targetRoot, cancellationToken);
        if (!plan.CanRun)
        {
            return new RootRelocationResult(0, 0, Array.Empty<string>(), false, false, plan.Refusal);
        }

        // Nothing to move: the setting alone switches, which also covers a working root or a
        // library with no real assets.
        if (survey.CargoFolders.Count == 0)
        {
            await _settings.SetValueAsync(SettingKey(kind), survey.TargetRoot, cancellationToken);
            return new RootRelocationResult(0, 0, Array.Empty<string>(), false, true, RootRelocationRefusal.None);
        }

        var failures = new List<string>();
        var files = 0;
        var bytes = 0L;
        var cancelled = false;
        var canRename = WillRename(survey, plan.SameVolume);
        if (canRename)
        {
            (files, bytes, cancelled) = MoveFoldersOnSameVolume(survey, failures, progress, cancellationToken);
        }
        else
        {
            (files, bytes, cancelled) = await CopyEverythingAsync(survey, failures, progress, cancellationToken);
        }

        if (cancelled || failures.Count > 0)
        {
            return new RootRelocationResult(files, bytes, failures, cancelled, false, RootRelocationRefusal.None);
        }

        // The setting is written with no token: once every folder has moved or been copied, a late
        // cancellation must not leave the data under the new root and the setting pointing at the
        // old one.
        await _settings.SetValueAsync(SettingKey(kind), survey.TargetRoot, CancellationToken.None);
        if (!canRename)
        {
            // Sources are removed only after the setting names the new root, so an interruption
            // before this point leaves a complete copy in both places rather than in neither.
            DeleteSources(survey, cancellationToken);
        }

        return new RootRelocationResult(files, bytes, failures, false, true, RootRelocationRefusal.None);
    }

    /// <summary>
    /// Everything the two operations need, measured once.
    /// </summary>
    private sealed record Survey(string SourceRoot, string TargetRoot, List<string> CargoFolders, List<Asset> Cargo);

    /// <summary>
    /// A survey together with its verdict.
    /// </summary>
    private sealed record PlannedSurvey(RootRelocationPlan Plan, Survey Survey);

    /// <summary>
    /// What the two paths produced, and whether one of them was cancelled.
    /// </summary>
    private sealed record MoveOutcome(int Files, long Bytes, bool Cancelled);

    private async Task<PlannedSurvey> SurveyAsync(RootKind kind, string targetRoot, CancellationToken cancellationToken)
    {
        // With no stored value the library falls back to its default root; the working store falls
        // back to an empty string, which every later step treats as "no source root".
        var sourceRoot = await _settings.GetValueAsync(SettingKey(kind), cancellationToken) ?? (kind == RootKind.Library ? IngestDefaults.DefaultLibraryRoot() : string.Empty);
        var survey     = new Survey(sourceRoot.Length == 0 ? string.Empty : Path.GetFullPath(sourceRoot), Path.GetFullPath(targetRoot), new List<string>(), new List<Asset>());

        var refusal = Refuse(survey);
        if (refusal is { } stoppedBefore)
        {
            return new PlannedSurvey(Empty(stoppedBefore), survey);
        }

        // No root moves while any asset is still in working storage.
        if ((await _assets.GetByStorageLocationAsync(StorageLocation.Working, cancellationToken)).Count > 0)
        {
            return new PlannedSurvey(Empty(RootRelocationRefusal.WorkingCopiesStaged), survey);
        }

        var locked = await _shootings.GetAllAsync(cancellationToken);
        // A shooting whose editing lock is held is treated as locked; any one of them blocks the move
        // for every root kind.
        if (locked.Any(shooting => shooting.EditingLockOwner != null))
        {
            return new PlannedSurvey(Empty(RootRelocationRefusal.ShootingInEditing), survey);
        }

        // Assets with no stored path have no file here to carry.
        var cargo  = kind == RootKind.Library ? (await _assets.GetByStorageLocationAsync(StorageLocation.Home, cancellationToken)).Where(asset => asset.RelativePath is not null).ToList() : [];
        var folders = OutermostFolders(survey.SourceRoot, cargo);

        // The offline folder belongs to no shooting but lives under the library root: when it exists it moves along,
        // taking the place of any cargo folder nested in it.
        if (kind == RootKind.Library && survey.SourceRoot.Length > 0)
        {
            var offline = OfflineFolder.Root(survey.SourceRoot);
            // The offline folder joins only when no cargo folder already contains it, or it would
            // be walked twice.
            if (Directory.Exists(offline) && !folders.Any(folder => SourcePaths.IsUnder(offline, folder)))
            {
                // Cargo folders inside the offline folder are dropped in its favour, so the list
                // stays outermost-only.
                folders.RemoveAll(folder => SourcePaths.IsUnder(folder, offline));
                folders.Add(offline);
            }
        }

        survey = survey with { Cargo = cargo, CargoFolders = folders };

        var openFolder = survey.CargoFolders.FirstOrDefault(LightroomCatalogFolder.IsOpen);
        if (openFolder is not null)
        {
            // Finds which shooting owns the folder held open by Lightroom, so the refusal can name
            // it; the name stays null when no asset or shooting matches.
            var activeId = cargo.FirstOrDefault(asset => string.Equals(AssetFolder(survey.SourceRoot, asset), openFolder, StringComparison.OrdinalIgnoreCase))?.ShootingId;
            var shooting = activeId is { } heldId ? locked.FirstOrDefault(shooting => shooting.Id == heldId) : null;
            return new PlannedSurvey(Empty(RootRelocationRefusal.LightroomCatalogOpen) with { LightroomCatalogOpenShooting = shooting?.Title }, survey);
        }

        var bytes          = survey.CargoFolders.Sum(folder => VerifiedTransfer.FolderBytes(folder, true));
        var sameVolume     = OnSameVolume(survey.SourceRoot, survey.TargetRoot);
        // A target whose volume cannot be found counts as having no free space, so any copy is
        // refused.
        var available      = SourcePaths.FindVolume(survey.TargetRoot)?.AvailableFreeSpace ?? 0;
        // A rename copies nothing, so it needs no room at all. Every other path has to hold the whole cargo while the source
        // still does, plus the gigabyte the destination must be left with afterwards.
        var required       = WillRename(survey, sameVolume) ? 0 : bytes + 1_073_741_824L;
        if (required > available)
        {
            return new PlannedSurvey(Empty(RootRelocationRefusal.NotEnoughSpace) with { AssetCount = cargo.Count, Bytes = bytes, RequiredBytes = required, AvailableBytes = available }, survey);
        }

        // Reported to the caller, not refused: a root other hosts have shootings on can still be
        // moved from here.
        var sharedWithAnotherHost = (await _hostInventory.GetHostsAsync(cancellationToken)).Any(entry => !HostIdentity.IsThisMachine(entry.Host.Id) && entry.ShootingCount > 0);
        return new PlannedSurvey(new RootRelocationPlan
        (
            RootRelocationRefusal.None,
            cargo.Count,
            bytes,
            required,
            available,
            sameVolume,
            sharedWithAnotherHost,
            LeftBehind(survey),
            null
        ), survey);
    }

    // A target that is the source, nested with it, or cannot be created is refused before anything else is measured.
    private static RootRelocationRefusal? Refuse(Survey survey)
    {
        if (survey.SourceRoot.Length > 0 && string.Equals(survey.SourceRoot, survey.TargetRoot, StringComparison.OrdinalIgnoreCase))
        {
            return RootRelocationRefusal.SameRoot;
        }

        if (survey.SourceRoot.Length > 0 && (SourcePaths.IsUnder(survey.TargetRoot, survey.SourceRoot) || SourcePaths.IsUnder(survey.SourceRoot, survey.TargetRoot)))
        {
            return RootRelocationRefusal.NestedRoots;
        }

        try
        {
            // Creating the target doubles as the writability test, and must come before the marker
            // check, which needs the target to exist.
            Directory.CreateDirectory(survey.TargetRoot);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return RootRelocationRefusal.TargetNotUsable;
        }

        // Caught only after the target exists, since the string comparisons above cannot see a
        // junction or symlink between the two paths.
        if (survey.SourceRoot.Length > 0 && IsSameDirectory(survey.SourceRoot, survey.TargetRoot))
        {
            return RootRelocationRefusal.SameRoot;
        }

        return null;
    }

    /// <summary>
    /// Two different paths can name one folder when a parent is a junction or a symlink, and <see cref="SourcePaths.IsUnder"/>
    /// compares the strings. A marker file is dropped in the first folder and looked for under the second name.
    /// </summary>
    private static bool IsSameDirectory(string first, string second)
    {
        var marker = Path.Combine(first, $".zalvirel-relocation-{Guid.CreateVersion7():N}");
        try
        {
            File.Create(marker).Dispose();
            // Only the file name is carried over; finding it under the second path means both
            // names reach the same folder.
            return File.Exists(Path.Combine(second, Path.GetFileName(marker)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unwritable source cannot hold the marker, so the two are treated as different
            // folders.
            return false;
        }
        finally
        {
            // Runs on every path, including when the marker was never created.
            FileCleanup.TryDelete(marker);
        }
    }

    /// <summary>
    /// One rename per cargo folder. A rename copies nothing, so each folder either has moved or it has not; on a failure or
    /// a cancellation every rename made so far is put back. Progress is reported once per folder.
    /// </summary>
    private static MoveOutcome MoveFoldersOnSameVolume(Survey survey, List<string> failures, IProgress<WorkingMoveProgress>? progress, CancellationToken cancellationToken)
    {
        // The renames so far, so a failure can put them back: the setting has not been written yet, and a root whose
        // folders are spread over two places — some in the old one, some in the new — is not a state anything was
        // ever promised about. Best-effort, because the undo can fail the same way.
        var renamed  = new List<(string Source, string Target)>(survey.CargoFolders.Count);
        var cancelled = false;
        var files = 0;
        var bytes = 0L;
        for (var index = 0; index < survey.CargoFolders.Count; index++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                cancelled = true;
                break;
            }

            var sourceFolder = survey.CargoFolders[index];
            var target       = TargetOf(survey, sourceFolder);
            // Reported before the rename, so the count is of folders started, not finished.
            progress?.Report(new WorkingMoveProgress(index, survey.CargoFolders.Count, Path.GetFileName(sourceFolder)));

            try
            {
                if (!Directory.Exists(sourceFolder))
                {
                    // A folder removed since the survey is skipped, neither counted nor treated as
                    // a failure.
                    continue;
                }

                // Files are listed before the rename, because afterwards the source path no longer
                // exists.
                var folderFiles = new DirectoryInfo(sourceFolder).EnumerateFiles("*", SearchOption.AllDirectories).ToList();
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                Directory.Move(sourceFolder, target);
                renamed.Add((sourceFolder, target));
                files += folderFiles.Count;
                bytes += folderFiles.Sum(file => file.Length);
                // Parents emptied by the rename are pruned up to, but not including, the source
                // root.
                LibraryFolders.DeleteEmptyDirectoriesUpward(Path.GetDirectoryName(sourceFolder)!, survey.SourceRoot);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                failures.Add(Path.GetFileName(sourceFolder) + ": " + exception.Message);
            }
        }

        // Checked again after the loop so a cancellation during the last folder still triggers the
        // undo.
        if (cancellationToken.IsCancellationRequested)
        {
            cancelled = true;
        }

        if (cancelled || failures.Count > 0)
        {
            UndoRenames(renamed, failures);

            // Counts are zero after an undo, since nothing is left moved.
            return new MoveOutcome(0, 0, cancelled);
        }

        // The final report carries no folder name and a position equal to the total.
        progress?.Report(new WorkingMoveProgress(survey.CargoFolders.Count, survey.CargoFolders.Count, null));

        return new MoveOutcome(files, bytes, false);
    }

    private static void UndoRenames(List<(string Source, string Target)> renamed, List<string> failures)
    {
        foreach (var (source, target) in renamed)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(source)!);
                // Undo failures are added to the same list, so the caller sees both the original
                // error and any folder left under the target.
                Directory.Move(target, source);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                failures.Add(Path.GetFileName(target) + ": moved, and could not be put back — " + exception.Message);
            }
        }
    }

    private async Task<MoveOutcome> CopyEverythingAsync(Survey survey, List<string> failures, IProgress<WorkingMoveProgress>? progress, CancellationToken cancellationToken)
    {
        // Assets with no file under either root have nothing to transfer and are left out.
        var asExpected = survey.Cargo
            .Select(asset => new VerifiedTransfer.AssetTransfer(asset, VerifiedTransfer.PlanFiles(asset, survey.SourceRoot, survey.TargetRoot)))
            .Where(entry => entry.Files.Any(file => File.Exists(file.SourcePath) || File.Exists(file.TargetPath)))
            .ToList();

        // A failure in the per-asset transfer stops before the sweep, leaving the setting and the
        // sources unchanged.
        var (files, bytes, extras, cancelled) = await _transfers.TransferAllAsync(asExpected, failures, _ => Task.CompletedTask, false, progress, cancellationToken);
        var transferredSources = extras.SelectMany(entry => entry.Files).Select(file => file.SourcePath).ToList();
        if (cancelled || failures.Count > 0)
        {
            return new MoveOutcome(files, bytes, cancelled);
        }

        // Each cargo folder is swept into its target, skipping the files the transfer above already handled.
        var alreadyTransferred = transferredSources.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var sourceFolder in survey.CargoFolders)
        {
            try
            {
                var (sweptFiles, sweptBytes) = await _transfers.SweepAsync(sourceFolder, TargetOf(survey, sourceFolder), false, failures, cancellationToken, alreadyTransferred, true);
                files += sweptFiles;
                bytes += sweptBytes;
            }
            catch (OperationCanceledException)
            {
                return new MoveOutcome(files, bytes, true);
            }
        }

        return new MoveOutcome(files, bytes, false);
    }

    /// <summary>
    /// Every source file that now exists under its target is removed, and the folders that were emptied with it. A source
    /// file the target does not have is never touched.
    /// </summary>
    private static void DeleteSources(Survey survey, CancellationToken cancellationToken)
    {
        var touched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var sourceFolder in survey.CargoFolders)
        {
            if (!Directory.Exists(sourceFolder))
            {
                continue;
            }

            foreach (var sourcePath in Directory.EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Only existence under the target is checked here; the content was verified during
                // the transfer.
                if (File.Exists(Path.Combine(TargetOf(survey, sourceFolder), Path.GetRelativePath(sourceFolder, sourcePath))))
                {
                    FileCleanup.TryDelete(sourcePath);
                    touched.Add(Path.GetDirectoryName(sourcePath)!);
                }
            }
        }

        // Longest paths first, so children are pruned before their parents and a parent is seen
        // only once it might be empty.
        foreach (var folder in touched.OrderByDescending(path => path.Length))
        {
            LibraryFolders.DeleteEmptyDirectoriesUpward(folder, survey.SourceRoot);
        }
    }

    // The folders the cargo sits in, reduced to the outermost of them so no folder is walked twice.
    private static List<string> OutermostFolders(string sourceRoot, List<Asset> cargo)
    {
        if (sourceRoot.Length == 0)
        {
            return [];
        }

        var folders = cargo.Select(asset => AssetFolder(sourceRoot, asset))
            .Where(folder => folder.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return folders
            .Where(folder => !folders.Any(other => !string.Equals(other, folder, StringComparison.OrdinalIgnoreCase) && SourcePaths.IsUnder(folder, other)))
            .OrderBy(folder => folder, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // The folder an asset's file sits in under the source root.
    private static string AssetFolder(string sourceRoot, Asset asset) =>
        Path.GetDirectoryName(Path.Combine(sourceRoot, asset.RelativePath.Replace('/', Path.DirectorySeparatorChar)))!;

    /// <summary>
    /// Folders the move will leave behind, biggest first: everything under the source root outside the cargo folders,
    /// grouped by its top-level folder. The user is shown them rather than left to guess why the root is still full of
    /// files afterwards.
    /// </summary>
    private static List<LeftBehindFolder> LeftBehind(Survey survey)
    {
        if (survey.SourceRoot.Length == 0 || !Directory.Exists(survey.SourceRoot))
        {
            return [];
        }

        var totals = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var path in Directory.EnumerateFiles(survey.SourceRoot, "*", SearchOption.AllDirectories))
            {
                if (survey.CargoFolders.Any(folder => SourcePaths.IsUnder(path, folder)))
                {
                    continue;
                }

                var relative = Path.GetRelativePath(survey.SourceRoot, path);
                // Files sitting directly in the root are grouped under their own path, since the
                // first segment is the file name.
                var folder   = Path.Combine(survey.SourceRoot, relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0]);
                try
                {
                    totals[folder] = totals.GetValueOrDefault(folder) + new FileInfo(path).Length;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // Removed while it was being counted.
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }

        return totals.OrderByDescending(entry => entry.Value).Select(entry => new LeftBehindFolder(entry.Key, entry.Value)).ToList();
    }

    // Both roots sit on one volume when their volumes share a root directory, compared case-insensitively.
    private static bool OnSameVolume(string sourceRoot, string targetRoot)
    {
        var source = SourcePaths.FindVolume(sourceRoot);
        var target = SourcePaths.FindVolume(targetRoot);
        // An unknown volume on either side counts as different volumes, which forces the copy
        // path.
        return source is not null && target is not null && string.Equals(source.RootDirectory.FullName, target.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase);
    }

    // A rename is taken only on one volume and only when none of the cargo folders already exists under the target root;
    // otherwise the copy path runs.
    private static bool WillRename(Survey survey, bool sameVolume) =>
        sameVolume && !survey.CargoFolders.Any(folder => Directory.Exists(TargetOf(survey, folder)));

    private static string TargetOf(Survey survey, string sourceFolder) =>
        Path.Combine(survey.TargetRoot, Path.GetRelativePath(survey.SourceRoot, sourceFolder));

    private static string SettingKey(RootKind kind) => kind == RootKind.Library ? "LibraryRoot" : "WorkingRoot";

    private static RootRelocationPlan Empty(RootRelocationRefusal refusal) =>
        new(refusal, 0, 0, 0, 0, false, false, [], null);
}

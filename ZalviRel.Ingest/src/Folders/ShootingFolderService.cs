using ZalviRel.Core.Catalog;
using static ZalviRel.Core.Catalog.CatalogRequests;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Editing.Lightroom;
using ZalviRel.Core.Editing.Resolve;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Ingest.Folders;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Repositories.Hosts;
using ZalviRel.Ingest.Shootings;
using IOPath = System.IO.Path;

namespace ZalviRel.Ingest.Folders;

/// <summary>
/// Keeps a shooting's name and the library folder it owns together: when the name moves,
/// the folder moves and every asset stored in it rewrites its stored path in the same pass.
/// </summary>
/// <param name="resolve">
/// Puts the matching Resolve project on the new name too, for footage shootings.
/// Null when not wired.
/// </param>
public sealed class ShootingFolderService(
    IAssetRepository assets,
    IAssetLocationRepository locations,
    IShootingRepository shootings,
    ISettingsRepository settings,
    IHostInventoryRepository hosts,
    IDaVinciResolveBridge? resolve = null) : IShootingFolderService
{
    private IAssetRepository assets = assets;
    private IAssetLocationRepository locations = locations;
    private IShootingRepository shootings = shootings;
    private ISettingsRepository settings = settings;
    private IHostInventoryRepository hosts = hosts;
    private IDaVinciResolveBridge? resolve = resolve;

    // Relocations and catalog sorting are committed in blocks of this many files.
    private const int CatalogBlockSize = 100;

    /// <summary>
    /// Renames the shooting's folder to what the current name and folder pattern produce, rewrites
    /// the stored paths, then renames the Resolve project. Returns a status rather than throwing
    /// for every refusal or file-system failure.
    /// </summary>
    public async Task<ShootingFolderMoveResult> MoveToCurrentNameAsync(
        Guid shootingId,
        CancellationToken cancellationToken = default)
    {
        var shooting = await shootings.GetByIdAsync(shootingId, cancellationToken)
            ?? throw new InvalidOperationException($"Shooting '{shootingId}' does not exist.");
        var shootingAssets = await assets.QueryAsync(
            new AssetQuery { ShootingId = shootingId }, cancellationToken);

        var currentFolder = LibraryPathBuilder.ShootingRelativeFolder(shootingAssets, shooting);
        var targetFolder = LibraryNaming.ShootingFolder(
            shooting, await settings.GetValueAsync("LibraryFolderPattern", cancellationToken));
        // Ordinal on purpose: a case-only difference still counts as a rename.
        if (string.Equals(currentFolder, targetFolder, StringComparison.Ordinal))
        {
            return new ShootingFolderMoveResult(ShootingFolderMoveStatus.Unchanged, currentFolder);
        }

        var libraryRoot = await settings.GetValueAsync("LibraryRoot", cancellationToken)
            ?? IngestDefaults.DefaultLibraryRoot();
        var sourcePath = IOPath.Combine(libraryRoot, currentFolder.Replace('/', IOPath.DirectorySeparatorChar));

        // Every refusal is checked before the disk is touched, so a refused move leaves folder and
        // catalog as they were.
        var refusal = await RefusalAsync(shooting.EditingLockOwner, shootingAssets, shootingId, currentFolder, sourcePath, cancellationToken);
        if (refusal is not null)
        {
            return new ShootingFolderMoveResult(refusal.Value, currentFolder);
        }

        var targetPath = IOPath.Combine(libraryRoot, targetFolder.Replace('/', IOPath.DirectorySeparatorChar));

        // A move can have stopped between moving the folder and recording the new folder.
        // Redo finishes the rest instead of answering `TargetExists` forever — the folder
        // already holds this shooting’s files.
        var sourceExists = Directory.Exists(sourcePath);
        var targetExists = Directory.Exists(targetPath);
        // Resuming only when the source is gone and the target already holds at least one of this
        // shooting's files; an unrelated folder at the target still counts as a conflict.
        var resuming = !sourceExists && targetExists && HoldsAnyOf(targetPath, currentFolder, shootingAssets);
        // Neither folder exists, so there is nothing on disk to carry along and the stored paths
        // stay unchanged.
        if (!sourceExists && !targetExists)
        {
            return new ShootingFolderMoveResult(ShootingFolderMoveStatus.Unchanged, currentFolder);
        }

        var oldName = IOPath.GetFileName(sourcePath);
        var newName = IOPath.GetFileName(targetPath);

        if (!resuming)
        {
            // “Some Title” → “some-title” only changes case. The existing folder *is* the target
            // on a case-insensitive file system, so it must not count as a conflict.
            var sameFolderCaseChange =
                targetExists &&
                string.Equals(sourcePath, targetPath, StringComparison.OrdinalIgnoreCase);
            // A different folder already owns the target name; merging into it is never attempted.
            if (targetExists && !sameFolderCaseChange) return new(ShootingFolderMoveStatus.TargetExists, currentFolder);
            try
            {
                // The parent of the target may not exist yet when the pattern nests folders.
                Directory.CreateDirectory(IOPath.GetDirectoryName(targetPath)!);
                if (sameFolderCaseChange)
                {
                    // A case-only rename goes through an intermediate name.
                    var intermediate = targetPath + ".renaming";
                    // Moving straight to a name that differs only in case can fail or do nothing
                    // on a case-insensitive file system.
                    Directory.Move(sourcePath, intermediate);
                    // If the second step fails, the folder goes back to its old name so it is
                    // never left under the intermediate one.
                    try { Directory.Move(intermediate, targetPath); }
                    catch { Directory.Move(intermediate, sourcePath); throw; }
                }
                else
                {
                    Directory.Move(sourcePath, targetPath);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return new ShootingFolderMoveResult(ShootingFolderMoveStatus.Failed, currentFolder);
            }

            // Runs only after a fresh move, so a resumed move does not rename these files a second
            // time.
            RenameFolderNamedFiles(targetPath, oldName, newName);
        }

        // Runs in both the fresh and the resumed case; this is the step a stopped move never
        // reached.
        await locations.MoveRelativeFolderAsync(shootingId, currentFolder, targetFolder, cancellationToken);

        // A video shooting's Resolve project carries the folder's name, so it follows the rename.
        BridgeResult? project = null;
        // Skipped on resume because the earlier attempt may already have renamed the project.
        // Skipped when the last folder segments match, because then only a parent folder changed.
        if (!resuming && resolve is not null && shooting.Kind == ShootingKind.Video
            && !string.Equals(oldName, newName, StringComparison.Ordinal))
        {
            project = await resolve.RenameProjectAsync(oldName, newName, cancellationToken);
        }

        return new ShootingFolderMoveResult(ShootingFolderMoveStatus.Moved, targetFolder, project);
    }

    /// <summary>
    /// Runs the single move for each selected shooting in turn. Unchanged is counted nowhere,
    /// and every other status is tallied as refused under its own key.
    /// </summary>
    public async Task<ShootingFolderBatchResult> MoveManyToCurrentNamesAsync(
        Guid? clientId = null,
        Guid? projectId = null,
        CancellationToken cancellationToken = default)
    {
        var selected = await shootings.QueryAsync(clientId, projectId, cancellationToken: cancellationToken);

        var moved = 0;
        var refused = new Dictionary<ShootingFolderMoveStatus, int>();
        foreach (var shooting in selected)
        {
            var result = await MoveToCurrentNameAsync(shooting.Id, cancellationToken);
            if (result.Status is ShootingFolderMoveStatus.Unchanged)
            {
                continue;
            }

            if (result.Status is ShootingFolderMoveStatus.Moved)
            {
                moved++;
                continue;
            }

            refused[result.Status] = refused.GetValueOrDefault(result.Status) + 1;
        }

        return new ShootingFolderBatchResult(moved, refused);
    }

    /// <summary>Why a move cannot happen right now, or <c>null</c> when it can.</summary>
    private async Task<ShootingFolderMoveStatus?> RefusalAsync(
        Guid? editingLockOwner,
        IReadOnlyList<Asset> shootingAssets,
        Guid shootingId,
        string currentFolder,
        string currentFolderPath,
        CancellationToken cancellationToken)
    {
        // An asset stored where the shooting does not say would be relocated to a path that
        // does not contain it.
        var prefix = currentFolder + "/";
        // Assets with no stored path do not block the move.
        if (shootingAssets.Any(asset => asset.RelativePath is not null && !asset.RelativePath.StartsWith(prefix, StringComparison.Ordinal)))
        {
            return ShootingFolderMoveStatus.MixedFolders;
        }

        // The shooting is being edited, or its Lightroom catalog is open.
        if (editingLockOwner is not null)
        {
            return ShootingFolderMoveStatus.ShootingInEditing;
        }

        if (LightroomCatalogFolder.IsOpen(currentFolderPath))
        {
            return ShootingFolderMoveStatus.LightroomCatalogOpen;
        }

        if (shootingAssets.Any(asset => asset.StorageLocation == StorageLocation.Working))
        {
            return ShootingFolderMoveStatus.WorkingCopiesStaged;
        }

        // Another machine that holds the shooting's media would lose track of it.
        var presence = await hosts.GetPresenceForShootingAsync(shootingId, cancellationToken);
        // Entries for this machine are ignored; any other host holding the shooting blocks the
        // move.
        return presence.Any(entry => !HostIdentity.IsThisMachine(entry.HostId))
            ? ShootingFolderMoveStatus.OtherHostsHoldFiles
            : null;
    }

    /// <summary>
    /// Whether at least one of the shooting’s files already sits in <paramref name="targetPath"/>
    /// — meaning an earlier move got as far as the folder before it stopped.
    /// </summary>
    private static bool HoldsAnyOf(string targetPath, string currentFolder, IReadOnlyList<Asset> shootingAssets)
    {
        var prefix = currentFolder + "/";
        foreach (var asset in shootingAssets)
        {
            var relative = asset.RelativePath;
            if (relative is null || !relative.StartsWith(prefix, StringComparison.Ordinal)) continue;

            // Keeps any subfolders under the shooting folder, e.g. "a/b/x.jpg" with folder "a"
            // checks "<target>/b/x.jpg".
            var fileName = relative[prefix.Length..].Replace('/', IOPath.DirectorySeparatorChar);
            if (File.Exists(IOPath.Combine(targetPath, fileName)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Files the chosen assets into the shooting. Assets of the other kind go to its footage
    /// sibling. With moveFiles false only the catalog entries change.
    /// </summary>
    public async Task<AssetMoveResult> MoveAssetsToShootingAsync(
        IReadOnlyCollection<Guid> assetIds,
        Guid shootingId,
        bool moveFiles = true,
        IProgress<AssetMoveProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(assetIds);

        var target = await shootings.GetByIdAsync(shootingId, cancellationToken)
            ?? throw new InvalidOperationException($"Shooting '{shootingId}' does not exist.");
        var libraryRoot = await settings.GetValueAsync("LibraryRoot", cancellationToken)
            ?? IngestDefaults.DefaultLibraryRoot();

        // The pattern a shooting folder is built with comes from the settings.
        var folderPattern = await settings.GetValueAsync("LibraryFolderPattern", cancellationToken);
        var batch = await assets.GetByIdsAsync(assetIds, cancellationToken);

        // Assets of the other kind go to the sibling video shooting, which is only prepared
        // when something in the selection goes there.
        var chosen = await Prepare(target);
        // The sibling is created only if at least one asset would actually be filed there. Assets
        // in working storage are skipped anyway when files move, so they do not cause one to be
        // created.
        Destination? sibling = batch.Any(asset =>
            BelongsToSibling(asset) && (!moveFiles || asset.StorageLocation != StorageLocation.Working))
                ? await Prepare(await ShootingSiblings.EnsureAsync(shootings, target, ShootingKind.Video, cancellationToken))
                : null;
        Destination[] destinations = sibling is null ? [chosen] : [chosen, sibling];

        var skipped = new List<string>();

        // Relocations and sort changes are committed in blocks rather than per file.
        var relocations = new List<AssetRelocation>(CatalogBlockSize);

        var done = 0;
        foreach (var asset in batch)
        {
            // Stops between files; the flush after the loop still commits whatever already moved.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            var name = asset.FileName + asset.FileExtension;
            var destination = BelongsToSibling(asset) ? sibling : chosen;

            // An asset already filed in its destination shooting is left alone.
            if (destination is null || asset.ShootingId != destination.Shooting.Id)
            {
                // Destination null means a sibling-kind asset whose sibling was never prepared,
                // which can only be an asset in working storage while moving files.
                if (destination is null || (moveFiles && asset.StorageLocation == StorageLocation.Working))
                {
                    skipped.Add($"{name}: staged in the working directory — finish editing first.");
                }

                // Without moving files only the catalog changes.
                else if (!moveFiles)
                {
                    destination.SortInCatalog(asset.Id);
                }
                else
                {
                    var sourcePath = asset.RelativePath is null
                        ? null
                        : IOPath.Combine(libraryRoot, asset.RelativePath.Replace('/', IOPath.DirectorySeparatorChar));
                    // Working assets are never moved from here. TryResumeMove returns null for
                    // them, so only their catalog entry changes.
                    if (asset.StorageLocation == StorageLocation.Working || sourcePath is null || !File.Exists(sourcePath))
                    {
                        // Either the file is already in the destination (an earlier move stopped
                        // before it recorded it), or it is absent and only its catalog entry moves.
                        var resumed = TryResumeMove(asset, name, libraryRoot, destination);
                        if (resumed is not null)
                        {
                            relocations.Add(resumed);
                            destination.Moved++;
                        }
                        else
                        {
                            destination.SortInCatalog(asset.Id);
                        }
                    }
                    else
                    {
                        try
                        {
                            relocations.Add(MoveOne(asset, sourcePath, libraryRoot, destination));
                            destination.Moved++;
                        }
                        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                        {
                            skipped.Add($"{name}: {exception.Message}");
                        }
                    }
                }
            }

            done++;
            progress?.Report(new(done, batch.Count, name));

            // Flushes once the relocations or any destination's sort list reach the block size,
            // e.g. the 100th relocated file triggers a commit.
            if (relocations.Count < CatalogBlockSize && destinations.All(entry => entry.Sorted.Count < CatalogBlockSize))
            {
                continue;
            }

            await FlushAsync();
        }

        // Commits the last partial block, including after cancellation.
        await FlushAsync();

        // This machine now holds media for every shooting that received files.
        foreach (var entry in destinations.Where(entry => entry.Moved > 0))
        {
            await hosts.SetPresenceAsync(
                HostIdentity.InstallationId, HostIdentity.InstallationName, entry.Shooting.Id);
        }

        var outcome = new List<AssetMoveDestination>();
        outcome.AddRange(destinations.Select(entry => new AssetMoveDestination(entry.Shooting.Id, entry.Shooting.Title, entry.Moved, entry.CatalogOnly)));
        return new(outcome, skipped);

        // Whether the asset's kind belongs to the sibling shooting rather than the target.
        bool BelongsToSibling(Asset asset) =>
            ShootingSiblings.KindFor(target.Kind, AssetKind.Of(asset)) != target.Kind;

        // The shooting's library folder, named with the settings' folder pattern.
        async Task<Destination> Prepare(Shooting shooting)
        {
            var folder = LibraryNaming.ShootingFolder(
                await assets.QueryAsync(new AssetQuery { ShootingId = shooting.Id }, cancellationToken), shooting, folderPattern);
            return new Destination(shooting, folder,
                IOPath.Combine(libraryRoot, folder.Replace('/', IOPath.DirectorySeparatorChar)));
        }

        // Applies what has been relocated so far and commits the catalog sorting.
        async Task FlushAsync()
        {
            if (relocations.Count > 0)
            {
                // CancellationToken.None because the files have already moved on disk; cancelling
                // here would leave catalog paths pointing at the old places.
                await locations.RelocateManyAsync([.. relocations], CancellationToken.None);
                relocations.Clear();
            }

            foreach (var destination in destinations.Where(entry => entry.Sorted.Count > 0))
            {
                await locations.SetShootingAsync(destination.Sorted.ToArray(), destination.Shooting.Id, CancellationToken.None);
                destination.Sorted.Clear();
            }
        }
    }

    /// <summary>One shooting a move is filing into, first for the shooting asked for.</summary>
    private sealed class Destination(Shooting shooting, string folder, string directory)
    {
        public Shooting Shooting { get; } = shooting;
        public string Folder { get; } = folder;
        public string Directory { get; } = directory;
        public List<Guid> Sorted { get; } = [];
        public int Moved { get; set; }
        /// <summary>
        /// Counts catalog-only filings; Sorted is cleared on each flush but this count keeps the
        /// total.
        /// </summary>
        public int CatalogOnly { get; private set; }

        public void SortInCatalog(Guid assetId)
        {
            Sorted.Add(assetId);
            CatalogOnly++;
        }
    }

    /// <summary>
    /// Records a file that already sits in the destination folder after an interrupted move,
    /// and carries its edited rendition along.
    /// </summary>
    private static AssetRelocation? TryResumeMove(
        Asset asset,
        string name,
        string libraryRoot,
        Destination destination)
    {
        // Claims a file only if one with the same name already sits in the destination folder.
        if (asset.StorageLocation == StorageLocation.Working ||
            !File.Exists(IOPath.Combine(destination.Directory, name)))
        {
            return null;
        }

        return new(asset.Id, destination.Shooting.Id, asset.FileName,
            StoredPath(destination.Folder, name),
            MoveEditedRendition(asset, libraryRoot, destination.Directory, destination.Folder));
    }

    /// <summary>Moves one on-disk file and its sidecars into the destination.</summary>
    private static AssetRelocation MoveOne(
        Asset asset,
        string sourcePath,
        string libraryRoot,
        Destination destination)
    {
        var targetDirectory = destination.Directory;
        Directory.CreateDirectory(targetDirectory);

        var sidecars = MediaSidecars.FindAll(sourcePath);
        var sourceFileName = IOPath.GetFileName(sourcePath);
        // A name clash in the target gets a unique name, checked for the sidecars' incoming names
        // too, so no sidecar overwrites an existing file.
        var targetFileName = MediaFileNaming.MakeUniqueMediaName(targetDirectory, sourceFileName, [.. sidecars.Select(MediaSidecars.Incoming)]);
        File.Move(sourcePath, IOPath.Combine(targetDirectory, targetFileName));
        foreach (var sidecar in sidecars)
        {
            // Sidecars take the media file's new name so they stay paired with it.
            File.Move(sidecar, IOPath.Combine(targetDirectory, MediaSidecars.NameBeside(targetFileName, sidecar)));
        }

        return new(asset.Id, destination.Shooting.Id, IOPath.GetFileNameWithoutExtension(targetFileName),
            StoredPath(destination.Folder, targetFileName),
            MoveEditedRendition(asset, libraryRoot, targetDirectory, destination.Folder));
    }

    /// <summary>
    /// An empty folder means the library root itself, so no leading slash.
    /// </summary>
    private static string StoredPath(string folder, string fileName) =>
        folder.Length switch { 0 => fileName, _ => folder + "/" + fileName };

    /// <summary>
    /// Moves an asset's edited rendition into the destination shooting's folder and returns
    /// where it now lives. Null when there is none to move; the original relative path when
    /// the file is gone.
    /// </summary>
    private static string? MoveEditedRendition(Asset asset, string libraryRoot, string targetDirectory, string targetFolder)
    {
        var storedPath = asset.EditedRelativePath;
        if (storedPath is null)
        {
            return null;
        }

        var source = IOPath.Combine(libraryRoot, storedPath.Replace('/', IOPath.DirectorySeparatorChar));
        if (!File.Exists(source))
        {
            // The stored path is kept as it is when the file is missing, so the record is not
            // lost.
            return storedPath;
        }

        var targetFileName = MediaFileNaming.MakeUniqueMediaName(targetDirectory, IOPath.GetFileName(source), []);
        File.Move(source, IOPath.Combine(targetDirectory, targetFileName));
        return StoredPath(targetFolder, targetFileName);
    }

    /// <summary>
    /// Files whose names start with the shooting folder's name followed by one of these
    /// extensions are renamed along with the folder. Best-effort: a name that cannot be
    /// adjusted simply stays behind.
    /// </summary>
    private static readonly string[] FolderNamedExtensions = [".cosessiondb", ".drp"];

    private static void RenameFolderNamedFiles(string folder, string oldName, string newName)
    {
        foreach (var extension in FolderNamedExtensions)
        {
            // The trailing wildcard also catches names that carry more after the extension. The
            // search goes into subfolders.
            foreach (var path in Directory.EnumerateFiles(folder, oldName + extension + "*", SearchOption.AllDirectories))
            {
                try
                {
                    var oldFileName = IOPath.GetFileName(path);
                    // Keeps everything after the old folder name, e.g. "Old.drp.bak" becomes
                    // "New.drp.bak".
                    var suffix = oldFileName[oldName.Length..];
                    File.Move(path, IOPath.Combine(IOPath.GetDirectoryName(path)!, newName + suffix));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }
}

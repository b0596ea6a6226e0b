using ZalviRel.Core.Catalog;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Editing;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Editors.Common;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Editors.CaptureOne;

/// <summary>
/// Hands a shooting's photos to Capture One as a session in the shooting's folder. With a working
/// root set, the chosen originals first move there, keeping their relative paths, and come back
/// with the whole session when the editing ends. The exports Capture One writes into the session's
/// Output folder are linked to their originals by file name.
/// </summary>
public sealed partial class CaptureOneEditingService(IShootingRepository shootings, IAssetRepository assets, IAssetLocationRepository locations, ISettingsRepository settings, IContentHasher hasher, IThumbnailService thumbnails, IEditorLauncher launcher, ILogger<CaptureOneEditingService> logger) : ICaptureOneEditingService
{
    /// <summary>The session folder's folder for exports.</summary>
    public const string OutputFolderName = "Output";

    /// <summary>The file types an export comes back as.</summary>
    internal static readonly HashSet<string> ExportExtensions = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".tif", ".tiff", ".png", ".heic", ".psd" };

    /// <inheritdoc />
    public async Task<CaptureOneOpenResult> OpenAsync(Guid shootingId, bool includeAllAssets, IProgress<WorkingMoveProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        EditingContext context = await LoadContextAsync(shootingId, cancellationToken);
        List<Asset> photos = PhotosOf(context);
        if (photos.Count is 0)
            return new(CaptureOneOpenStatus.NoAssets, 0, string.Empty);

        int moved = 0;
        if (context.WorkingRoot is { } workingRoot)
        {
            // The keepers go to the working root, or every photo when asked or when none is kept.
            List<Asset> keepers = [.. photos.Where(photo => photo.EditorPick is EditorPick.Picked)];
            List<Asset> chosen = includeAllAssets || keepers.Count is 0 ? photos : keepers;
            moved = await MoveAsync([.. chosen.Where(photo => photo.StorageLocation is StorageLocation.Home)], context.LibraryRoot, workingRoot, StorageLocation.Working, progress, cancellationToken);
        }

        string? sessionPath = await CaptureOneSessionFactory.EnsureSessionAsync(SessionFolder(context), cancellationToken);
        if (sessionPath is null)
            return new(CaptureOneOpenStatus.TemplateMissing, moved, string.Empty);
        if (!launcher.TryOpen(sessionPath))
        {
            LogLaunchFailed(logger, shootingId, sessionPath);
            return new(CaptureOneOpenStatus.LaunchFailed, moved, sessionPath);
        }

        return new(CaptureOneOpenStatus.Opened, moved, sessionPath);
    }

    /// <inheritdoc />
    public async Task<int> MoveBackToLibraryAsync(Guid shootingId, IProgress<WorkingMoveProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        EditingContext context = await LoadContextAsync(shootingId, cancellationToken);
        List<Asset> working = [.. context.Assets.Where(asset => asset is { StorageLocation: StorageLocation.Working, RelativePath: not null })];
        if (context.WorkingRoot is not { } workingRoot || working.Count is 0)
            return 0;

        int moved = await MoveAsync(working, workingRoot, context.LibraryRoot, StorageLocation.Home, progress, cancellationToken);
        // What else lies in the session folder — the session, Capture One's adjustments, the
        // exports — follows the originals home.
        string sessionFolder = Path.Combine(workingRoot, context.RelativeFolder);
        if (Directory.Exists(sessionFolder))
        {
            foreach (string file in Directory.EnumerateFiles(sessionFolder, "*", SearchOption.AllDirectories).ToList())
            {
                string target = Path.Combine(context.LibraryRoot, context.RelativeFolder, Path.GetRelativePath(sessionFolder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(file, target, overwrite: true);
            }

            Directory.Delete(sessionFolder, recursive: true);
        }

        LogMovedBack(logger, shootingId, moved);
        return moved;
    }

    /// <inheritdoc />
    public async Task<bool> IsWorkingMoveEnabledAsync(CancellationToken cancellationToken = default)
        => !string.IsNullOrWhiteSpace(await settings.GetValueAsync("WorkingRoot", cancellationToken));

    /// <inheritdoc />
    public async Task<bool> HasExportsAsync(Guid shootingId, CancellationToken cancellationToken = default)
        => ExportsOf(await LoadContextAsync(shootingId, cancellationToken)).Any();

    /// <inheritdoc />
    public async Task<int> LinkExportsAsync(Guid shootingId, CancellationToken cancellationToken = default)
    {
        EditingContext context = await LoadContextAsync(shootingId, cancellationToken);
        List<Asset> photos = PhotosOf(context);
        string sessionRoot = SessionRoot(context);

        // Exports are keyed by file name without extension; where names clash the newest wins.
        Dictionary<string, string> exportsByStem = ExportsOf(context)
            .GroupBy(path => Path.GetFileNameWithoutExtension(path), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(File.GetLastWriteTimeUtc).First(), StringComparer.OrdinalIgnoreCase);
        // Two photos of one name cannot tell which of them an export belongs to.
        HashSet<string> ambiguous = [.. photos
            .GroupBy(photo => photo.FileName, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)];
        string outputPrefix = $"{context.RelativeFolder.Replace('\\', '/')}/{OutputFolderName}/";

        int changed = 0;
        foreach (Asset photo in photos.Where(photo => !ambiguous.Contains(photo.FileName)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (exportsByStem.TryGetValue(photo.FileName, out string? exportPath))
            {
                string exportHash = await hasher.ComputeHashAsync(exportPath, null, cancellationToken);
                if (exportHash == photo.EditedContentHash)
                    continue;

                string relativePath = Path.GetRelativePath(sessionRoot, exportPath).Replace('\\', '/');
                await EditedVersionArchive.KeepSupersededAsync(photo, exportHash, relativePath, sessionRoot, hasher, logger, cancellationToken);
                await locations.SetEditedVersionAsync(photo.Id, exportHash, relativePath, cancellationToken);
                changed++;
                await thumbnails.GenerateAsync(exportPath, AssetMediaType.Photo, exportHash, cancellationToken);
                await thumbnails.GeneratePreviewAsync(exportPath, AssetMediaType.Photo, exportHash, cancellationToken);
            }
            else if (photo.EditedRelativePath?.StartsWith(outputPrefix, StringComparison.OrdinalIgnoreCase) == true)
            {
                // An export of the session that is gone; edits linked from elsewhere stay.
                await locations.SetEditedVersionAsync(photo.Id, null, null, cancellationToken);
                changed++;
            }
        }

        return changed;
    }

    /// <inheritdoc />
    public async Task<IDisposable?> WatchExportsAsync(Guid shootingId, Action onExportsChanged, CancellationToken cancellationToken = default)
    {
        string folder = SessionFolder(await LoadContextAsync(shootingId, cancellationToken));
        return Directory.Exists(folder) ? new ExportFolderWatcher(folder, onExportsChanged) : null;
    }

    /// <summary>Moves the assets' files from one root to the other, keeping their relative paths, and records where they now lie.</summary>
    private async Task<int> MoveAsync(List<Asset> moving, string fromRoot, string toRoot, StorageLocation location, IProgress<WorkingMoveProgress>? progress, CancellationToken cancellationToken)
    {
        int moved = 0;
        for (int index = 0; index < moving.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Asset asset = moving[index];
            progress?.Report(new WorkingMoveProgress(index, moving.Count, asset.FileName + asset.FileExtension));
            string relative = asset.RelativePath!.Replace('/', Path.DirectorySeparatorChar);
            string source = Path.Combine(fromRoot, relative);
            string target = Path.Combine(toRoot, relative);
            if (File.Exists(source))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(source, target);
            }
            else if (!File.Exists(target))
            {
                // Neither here nor there: the asset keeps its place in the catalog.
                continue;
            }

            await locations.SetStorageLocationAsync(asset.Id, location, cancellationToken);
            asset.StorageLocation = location;
            moved++;
        }

        progress?.Report(new WorkingMoveProgress(moving.Count, moving.Count, null!));
        return moved;
    }

    /// <summary>The shooting's photos that have a path, are not trashed and are not archived.</summary>
    private static List<Asset> PhotosOf(EditingContext context)
        => [.. context.Assets.Where(asset => asset is not (Video or Audio) and { RelativePath: not null, TrashedAt: null, Retention: not AssetRetention.Archived })];

    /// <summary>The working root while photos of the shooting lie there, else the library root.</summary>
    private static string SessionRoot(EditingContext context)
        => context.WorkingRoot is { } workingRoot && context.Assets.Any(asset => asset.StorageLocation is StorageLocation.Working)
            ? workingRoot
            : context.LibraryRoot;

    private static string SessionFolder(EditingContext context) => Path.Combine(SessionRoot(context), context.RelativeFolder);

    /// <summary>The export files in the session's Output folder, without the superseded ones kept under .versions.</summary>
    private static IEnumerable<string> ExportsOf(EditingContext context)
    {
        string output = Path.Combine(SessionFolder(context), OutputFolderName);
        return Directory.Exists(output)
            ? Directory.EnumerateFiles(output, "*", SearchOption.AllDirectories)
                .Where(path => ExportExtensions.Contains(Path.GetExtension(path)) && !EditedVersionArchive.IsSuperseded(path))
            : [];
    }

    private async Task<EditingContext> LoadContextAsync(Guid shootingId, CancellationToken cancellationToken)
    {
        Shooting shooting = await shootings.GetByIdAsync(shootingId, cancellationToken) ?? throw new InvalidOperationException($"Shooting {shootingId} was not found.");
        IReadOnlyList<Asset> all = await assets.QueryAsync(new AssetQuery { ShootingId = shootingId }, cancellationToken);
        string library = LibraryRoots.Of(await settings.GetLibraryRootsAsync(cancellationToken), all.Select(asset => asset.RelativePath));
        string? working = await settings.GetValueAsync("WorkingRoot", cancellationToken);
        string folder = LibraryPathBuilder.ShootingRelativeFolder(all, shooting).Replace('/', Path.DirectorySeparatorChar);
        return new(all, library, string.IsNullOrWhiteSpace(working) ? null : working.Trim(), folder);
    }

    private sealed record EditingContext(IReadOnlyList<Asset> Assets, string LibraryRoot, string? WorkingRoot, string RelativeFolder);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Capture One could not be started for shooting {ShootingId}; its session lies at {SessionPath}.")]
    private static partial void LogLaunchFailed(ILogger logger, Guid shootingId, string sessionPath);

    [LoggerMessage(Level = LogLevel.Information, Message = "Moved {Count} originals of shooting {ShootingId} back from the working root, with their Capture One session.")]
    private static partial void LogMovedBack(ILogger logger, Guid shootingId, int count);
}

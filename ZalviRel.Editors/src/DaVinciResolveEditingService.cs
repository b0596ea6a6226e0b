/*
 * Hands a shooting's video clips to DaVinci Resolve through the bridge and later links the clips
 * Resolve renders back to their source assets. Each public method first calls LoadContextAsync,
 * which gathers the shooting, its assets, the library root setting and the shooting folder
 * relative to that root. The render folder is always that folder plus Output/Resolve. OpenAsync
 * sorts videos into bins by selection and asks the bridge to create or reuse the project.
 * HasRendersAsync, LinkRendersAsync and WatchRendersAsync all scan or watch that same render
 * folder.
 */
using ZalviRel.Core.Enums;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Lifecycle;
using ZalviRel.Core.Models;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;

namespace ZalviRel.Editors;

public sealed class DaVinciResolveEditingService(
    IShootingRepository shootings,
    IAssetRepository assets,
    ISettingsRepository settings,
    IContentHasher hasher,
    IThumbnailService thumbnails,
    IDaVinciResolveBridge bridge) : IDaVinciResolveEditingService
{
    /// <summary>Subfolder of a shooting folder holding the render clips Resolve exports and catalogs read back.</summary>
    public const string OutputFolderName = "Output";
    /// <summary>Resolve's own folder under the output folder.</summary>
    public const string ResolveSubfolderName = "Resolve";
    /// <summary>
    /// Extensions are compared ignoring case, so "A001.MOV" counts. RenderFolderWatcher uses this
    /// same set to decide which file events fire its callback.
    /// </summary>
    internal static readonly HashSet<string> RenderExtensions = new(
        [".mov", ".mp4", ".mxf", ".m4v"], StringComparer.OrdinalIgnoreCase);

    public async Task<DaVinciResolveOpenResult> OpenAsync(
        Guid shootingId, bool includeAllAssets, CancellationToken cancellationToken = default)
    {
        var context = await LoadContextAsync(shootingId, cancellationToken);
        // Only videos that have a path can be sent to Resolve, and the null-forgiving path in the
        // bin builder depends on this filter.
        var videos = context.Assets.Where(asset => asset is Video && asset.RelativePath is not null).ToList();
        if (videos.Count == 0)
            return new DaVinciResolveOpenResult(DaVinciResolveOpenStatus.NoVideos, null, 0, null);

        var sourceFolder = Path.Combine(context.LibraryRoot, context.RelativeFolder);
        // The project is named after the shooting folder's last segment, so "Client/Shoot" gives
        // "Shoot". An empty relative folder gives the library root's name.
        var projectName = new DirectoryInfo(sourceFolder).Name;
        var renderFolder = Path.Combine(sourceFolder, OutputFolderName, ResolveSubfolderName);
        var keepers = videos.Where(asset => asset.Selection == SelectionState.Keep).ToList();

        // With 3 keepers and 2 rejects and includeAllAssets false, Resolve gets one "Keepers" bin
        // of 3 clips. With includeAllAssets true it also gets a "Rejected" bin. With no keepers at
        // all, every video goes.
        var bins = (includeAllAssets || keepers.Count == 0 ? videos : keepers)
            .GroupBy(asset => asset.Selection)
            .Select(group => new BridgeBin(
                BinName(group.Key),
                group.Select(asset => Path.Combine(context.LibraryRoot, asset.RelativePath!)).ToList()))
            .ToList();

        var result = await bridge.EnsureProjectAsync(new BridgeRequest(projectName, bins, renderFolder), cancellationToken);
        // The state advances only on success and only from Imported. A failed bridge call, or a
        // shooting already past Imported, leaves the state alone.
        if (result.Status == BridgeStatus.Success && context.Shooting.State == ShootingState.Imported)
        {
            ShootingLifecycle.MoveTo(context.Shooting, ShootingState.Editing);
            await shootings.UpdateAsync(context.Shooting, cancellationToken);
        }

        // Any bridge status not listed in MapStatus becomes Error. The project name is returned
        // even when the call fails.
        return new DaVinciResolveOpenResult(MapStatus(result.Status), projectName, result.ImportedClipCount, result.Message);
    }

    public async Task<bool> HasRendersAsync(Guid shootingId, CancellationToken cancellationToken = default)
    {
        // Subfolders are searched too. A missing folder yields false instead of throwing.
        var folder = RenderOutputFolder(await LoadContextAsync(shootingId, cancellationToken));
        return Directory.Exists(folder)
            && Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any(path => RenderExtensions.Contains(Path.GetExtension(path)));
    }

    public async Task<int> LinkRendersAsync(Guid shootingId, CancellationToken cancellationToken = default)
    {
        var context = await LoadContextAsync(shootingId, cancellationToken);
        return await LinkRenderedVersionsAsync(RenderOutputFolder(context), context, cancellationToken);
    }

    public async Task<IDisposable?> WatchRendersAsync(
        Guid shootingId, Action onRendersChanged, CancellationToken cancellationToken = default)
    {
        var folder = RenderOutputFolder(await LoadContextAsync(shootingId, cancellationToken));
        // FileSystemWatcher needs an existing directory, so this returns null until Resolve has
        // created the render folder. The caller owns the returned watcher and disposes it.
        return Directory.Exists(folder) ? new RenderFolderWatcher(folder, onRendersChanged) : null;
    }

    /// <summary>
    /// Every selection other than Keep and Reject lands in "Unsorted".
    /// </summary>
    private static string BinName(SelectionState selection) => selection switch
    {
        SelectionState.Keep => "Keepers",
        SelectionState.Reject => "Rejected",
        _ => "Unsorted",
    };

    private static DaVinciResolveOpenStatus MapStatus(BridgeStatus status) => status switch
    {
        BridgeStatus.Success => DaVinciResolveOpenStatus.Success,
        BridgeStatus.NotInstalled => DaVinciResolveOpenStatus.NotInstalled,
        BridgeStatus.ResolveNotRunning => DaVinciResolveOpenStatus.ResolveNotRunning,
        _ => DaVinciResolveOpenStatus.Error,
    };

    private static string RenderOutputFolder(EditingContext context) =>
        Path.Combine(context.LibraryRoot, context.RelativeFolder, OutputFolderName, ResolveSubfolderName);

    /// <summary>
    /// Pairs each render file with its source clip by file name — the catalog's
    /// <c>EditedRelativePath</c> is per-asset, so there is no N:M mapping table to build. Same-stem
    /// renders in different subfolders resolve to the newest render. Skips unchanged renders
    /// without writing; a missing render clears a previous edited version.
    /// </summary>
    private async Task<int> LinkRenderedVersionsAsync(string renderFolder, EditingContext context, CancellationToken cancellationToken)
    {
        // If "Out/A001.mov" and "Out/v2/a001.mp4" share a stem ignoring case, only the one with
        // the later last-write time is kept.
        var rendersByStem = (Directory.Exists(renderFolder)
                ? Directory.EnumerateFiles(renderFolder, "*", SearchOption.AllDirectories)
                : Enumerable.Empty<string>())
            .Where(path => RenderExtensions.Contains(Path.GetExtension(path)))
            .GroupBy(path => Path.GetFileNameWithoutExtension(path), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(File.GetLastWriteTimeUtc).First(), StringComparer.OrdinalIgnoreCase);

        var changed = 0;
        foreach (var asset in context.Assets.Where(asset => asset is Video))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Lookup is by the asset's FileName against render stems, which are names without
            // extensions.
            if (rendersByStem.TryGetValue(asset.FileName, out var renderPath))
            {
                var renderHash = await hasher.ComputeHashAsync(renderPath, cancellationToken: cancellationToken);
                // An unchanged render is skipped, so nothing is written and no thumbnails are
                // regenerated. Each matched render is still fully hashed on every call.
                if (renderHash == asset.EditedContentHash)
                    continue;

                // The stored path is relative to the library root and uses '/', the same separator
                // ShootingRelativeFolder splits on.
                var relativePath = Path.GetRelativePath(context.LibraryRoot, renderPath).Replace('\\', '/');
                await assets.SetEditedVersionAsync(asset.Id, renderHash, relativePath, cancellationToken);
                changed++;
                // Thumbnails and previews are keyed by the render hash and are made only after the
                // edited version is saved.
                await thumbnails.GenerateAsync(renderPath, AssetMediaType.Video, renderHash, cancellationToken);
                await thumbnails.GeneratePreviewAsync(renderPath, AssetMediaType.Video, renderHash, cancellationToken);
            }
            else if (asset.EditedContentHash is not null)
            {
                // A render deleted from disk clears the asset's earlier link, and this counts as a
                // change.
                await assets.SetEditedVersionAsync(asset.Id, null, null, cancellationToken);
                changed++;
            }
        }

        // The result is the number of assets whose edited version was set or cleared. Zero means
        // nothing was written.
        return changed;
    }

    private async Task<EditingContext> LoadContextAsync(Guid shootingId, CancellationToken cancellationToken)
    {
        // An unknown shooting id throws, so every public method fails before touching disk.
        var shooting = await shootings.GetByIdAsync(shootingId, cancellationToken)
            ?? throw new InvalidOperationException($"Shooting '{shootingId}' does not exist.");
        var shootingAssets = await assets.QueryAsync(
            shootingId: shootingId, cancellationToken: cancellationToken);
        // When no "LibraryRoot" setting is stored, the default library root is used.
        var libraryRoot = await settings.GetValueAsync("LibraryRoot", cancellationToken)
            ?? IngestDefaults.DefaultLibraryRoot();

        return new EditingContext(shooting, shootingAssets, libraryRoot, ShootingRelativeFolder(shootingAssets, shooting));
    }

    /// <summary>A shooting's assets all live in one folder, so the first asset's parent is the shooting folder.</summary>
    private static string ShootingRelativeFolder(IReadOnlyList<Asset> shootingAssets, Shooting shooting)
    {
        // For "Client/Shoot/A001.mov" this yields "Client/Shoot". A path without '/' yields the
        // empty string, meaning the library root itself.
        var assetPath = shootingAssets.Select(asset => asset.RelativePath).FirstOrDefault(path => !string.IsNullOrEmpty(path));
        if (assetPath is not null)
        {
            var lastSeparator = assetPath.LastIndexOf('/');
            return lastSeparator < 0 ? string.Empty : assetPath[..lastSeparator];
        }

        // With no asset paths, the folder is rebuilt from client, production date and title.
        // Today's date is used when no production date is set, so the result can differ from day
        // to day.
        var clientName = shooting.Client?.Name ?? shooting.Project?.Client?.Name;
        return LibraryPathBuilder.BuildShootingFolder(
            string.Empty, clientName, shooting.ProductionDate ?? DateTime.Today, shooting.Title).Replace('\\', '/');
    }

    /// <summary>
    /// The context is loaded once per call and holds the shooting, its assets, the library root and
    /// the relative shooting folder.
    /// </summary>
    private sealed record EditingContext(
        Shooting Shooting,
        IReadOnlyList<Asset> Assets,
        string LibraryRoot,
        string RelativeFolder);
}

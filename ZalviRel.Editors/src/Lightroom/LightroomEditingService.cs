using System.Collections.Concurrent;
using System.Text.Json;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Editing.Lightroom;
using ZalviRel.Core.Editing.Lightroom.Protocol;
using ZalviRel.Core.Editing.Lightroom.Protocol.Answers;
using ZalviRel.Core.Editing.Lightroom.Protocol.Commands;
using ZalviRel.Core.Editing.Lightroom.Results;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Storage;
using ZalviRel.Core.Storage.LightroomCatalog;
using ZalviRel.Editors.Common;
using ZalviRel.Editors.Lightroom.Catalogs;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Editors.Lightroom;

/// <summary>What taking in one export stored: the asset it is the edit of, where it lies, and how many files were written.</summary>
public sealed record LightroomExportTaken(Asset Asset, string StoredPath, int FilesCreated);

/// <summary>
/// Hands a shooting's pictures to Lightroom in the shooting's own catalog, made from the template
/// where it has none; writes AI keywords into it, releases originals that have smart previews,
/// and takes the exports Lightroom writes into the shooting's Output folder back in as the
/// pictures' edits.
/// </summary>
public sealed partial class LightroomEditingService(
    ILightroomBridge bridge,
    LightroomSync sync,
    ILightroomSetup setup,
    IServiceScopeFactory scopes,
    ILogger<LightroomEditingService> logger) : ILightroomEditingService, IDisposable
{
    /// <summary>The folder of the shooting that Lightroom exports into.</summary>
    public const string OutputFolderName = "Output";

    /// <summary>The export watchers of the shootings opened here, one per shooting.</summary>
    private readonly ConcurrentDictionary<Guid, ExportFolderWatcher> _watchers = new();

    /// <summary>
    /// How long Lightroom may take to open pictures: two minutes for the catalog, which may mean a
    /// relaunch, and a second for each picture it imports.
    /// </summary>
    public static TimeSpan OpenTimeout(int photoCount) => TimeSpan.FromMinutes(2) + TimeSpan.FromSeconds(Math.Max(0, photoCount));

    /// <summary>Whether the photo's original is on this machine, under one of the roots.</summary>
    public static bool IsHere(IReadOnlyList<string> roots, Asset photo) =>
        photo.RelativePath is { } relative && roots.Any(root => File.Exists(Path.Combine(root, relative)));

    /// <inheritdoc />
    public async Task<LightroomOpenResult> OpenAsync(Guid shootingId, Guid owner, string ownerName, bool switchCatalog = false,
        bool takeOver = false, LightroomCatalogRestoreMode catalog = LightroomCatalogRestoreMode.UseWhatIsThere,
        CancellationToken cancellationToken = default)
    {
        using var scope = scopes.CreateScope();
        var services = scope.ServiceProvider;
        var shootings = services.GetRequiredService<IShootingRepository>();
        if (await shootings.GetByIdAsync(shootingId, cancellationToken) is not { } shooting)
            return new(LightroomOpenStatus.NotFound, 0, 0);
        if (!bridge.IsConnected)
            return new(LightroomOpenStatus.NotConnected, 0, 0);

        var place = await PlaceAsync(services, shooting, cancellationToken);
        var photos = Pictures(place.Assets);
        if (photos.Count == 0)
            return new(LightroomOpenStatus.NoPhotos, 0, 0);

        // What the cloud storage holds of the catalog comes first; a catalog here that differs is the person's call.
        if (services.GetService<ILightroomCatalogTransfer>() is { } transfer)
        {
            try
            {
                var restore = await transfer.RestoreLightroomCatalogAsync(shootingId, place.Folder, catalog, cancellationToken);
                if (restore.Status is LightroomCatalogRestoreStatus.Differs or LightroomCatalogRestoreStatus.LocalChanged)
                    return new(LightroomOpenStatus.CatalogDiffers, photos.Count, 0,
                        BackedUpAt: restore.CloudBackedUpAt, LocalChangedAt: restore.LocalChangedAt);
            }
            catch (Exception exception) when (exception is HttpRequestException or IOException)
            {
                LogRestoreFailed(logger, shootingId, exception);
            }
        }

        var catalogPath = LightroomCatalogFolder.Find(place.Folder);
        if (catalogPath is null)
        {
            if (await setup.GetTemplateAsync(cancellationToken) is not { } template)
                return new(LightroomOpenStatus.NoTemplate, photos.Count, 0);
            catalogPath = LightroomCatalogFile.Create(place.Folder, template.Path);
        }

        // A catalog the person has open is never switched away from without asking.
        if (!switchCatalog && bridge.Plugin?.CatalogPath is { Length: > 0 } open && !LibraryRoots.PathsMatch(open, catalogPath))
            return new(LightroomOpenStatus.OtherCatalogOpen, photos.Count, 0, OpenCatalog: open);

        if (!await shootings.TryAcquireEditingLockAsync(shootingId, owner, ownerName, takeOver, HostIdentity.Id, cancellationToken))
        {
            var held = await shootings.GetByIdAsync(shootingId, cancellationToken);
            return new(LightroomOpenStatus.Locked, photos.Count, 0, LockedBy: held?.EditingLockOwnerName, BackedUpAt: held?.LightroomBackedUpAt);
        }

        // Lightroom keeps the paths of a catalog's folders; a shooting that moved is pointed at where it is now.
        LightroomCatalogFile.RepointRootFolders(catalogPath);
        var present = photos.Where(photo => File.Exists(PathOf(place, photo))).Select(photo => OpenPhoto(place, photo)).ToList();
        var command = new LightroomOpenCommand(LightroomShooting.From(shooting), present, catalogPath);
        var sent = await LightroomOpen.SendAsync(bridge, command, present.Count, cancellationToken);
        if (sent.TimedOut)
            return new(LightroomOpenStatus.DidNotStart, present.Count, photos.Count - present.Count, OpenCatalog: catalogPath);
        if (sent.Answer is not { Error: null } answer)
            return new(LightroomOpenStatus.Failed, present.Count, photos.Count - present.Count, sent.Answer?.Error, catalogPath);

        sync.Watch(shootingId);
        WatchExports(shootingId, place.Folder);
        LogOpened(logger, shootingId, answer.Added, answer.Found, answer.Missing.Count);
        return new(LightroomOpenStatus.Opened, answer.Added + answer.Found, answer.Missing.Count + photos.Count - present.Count,
            OpenCatalog: catalogPath);
    }

    /// <inheritdoc />
    public async Task<LightroomReleaseResult> ReleaseOriginalsAsync(Guid shootingId, CancellationToken cancellationToken = default)
    {
        using var scope = scopes.CreateScope();
        var services = scope.ServiceProvider;
        if (await services.GetRequiredService<IShootingRepository>().GetByIdAsync(shootingId, cancellationToken) is not { } shooting)
            return new(LightroomReleaseStatus.NotFound, 0, 0, 0, 0);
        if (!bridge.IsConnected)
            return new(LightroomReleaseStatus.NotConnected, 0, 0, 0, 0);

        var place = await PlaceAsync(services, shooting, cancellationToken);
        var here = Pictures(place.Assets).Where(photo => File.Exists(PathOf(place, photo))).Select(photo => photo.Id).ToList();
        if (here.Count == 0)
            return new(LightroomReleaseStatus.NothingToRelease, 0, 0, 0, 0);

        // Only an original Lightroom holds a smart preview of may go: the edit goes on without it.
        var previews = await SendAsync<LightroomSmartPreviewsAnswer>(LightroomBridgeProtocol.Commands.SmartPreviews,
            new LightroomSmartPreviewsCommand(shootingId, here, Build: true, CatalogPath: null), here.Count, cancellationToken);
        if (previews is null)
            return new(LightroomReleaseStatus.NotConnected, 0, here.Count, 0, 0);
        if (previews.Error is { } error)
            return new(LightroomReleaseStatus.Failed, 0, here.Count, 0, 0, error);
        var without = here.Except(previews.WithPreview).Count();
        if (without > 0)
            return new(LightroomReleaseStatus.MissingSmartPreviews, previews.WithPreview.Count, without, 0, 0);

        var released = await services.GetRequiredService<ILocalCopyService>().ReleaseWhileEditingAsync(shootingId, here, cancellationToken);
        var status = released.Status switch
        {
            LocalCopyReleaseStatus.Released => LightroomReleaseStatus.Released,
            LocalCopyReleaseStatus.NotFullyBackedUp => LightroomReleaseStatus.NotFullyBackedUp,
            LocalCopyReleaseStatus.NoRemoteStorage => LightroomReleaseStatus.NoRemoteStorage,
            LocalCopyReleaseStatus.InUse => LightroomReleaseStatus.Locked,
            _ => LightroomReleaseStatus.NothingToRelease,
        };
        return new(status, previews.WithPreview.Count, 0, released.FilesDeleted, released.BytesFreed);
    }

    /// <inheritdoc />
    public async Task<LightroomAiKeywordsResult> WriteAiKeywordsAsync(Guid shootingId, CancellationToken cancellationToken = default)
    {
        using var scope = scopes.CreateScope();
        var services = scope.ServiceProvider;
        if (await services.GetRequiredService<IShootingRepository>().GetByIdAsync(shootingId, cancellationToken) is not { } shooting)
            return new(LightroomAiKeywordsStatus.NotFound, 0, 0);
        if (!bridge.IsConnected)
            return new(LightroomAiKeywordsStatus.NotConnected, 0, 0);
        if (bridge.Plugin?.Protocol < LightroomBridgeProtocol.Version)
            return new(LightroomAiKeywordsStatus.Outdated, 0, 0);

        var place = await PlaceAsync(services, shooting, cancellationToken);
        if (LightroomCatalogFolder.Find(place.Folder) is not { } catalogPath)
            return new(LightroomAiKeywordsStatus.NoCatalog, 0, 0);

        // The keywords the analysis found, never the person's own.
        var photos = Pictures(place.Assets)
            .Select(photo => new LightroomAiKeywordPhoto(photo.Id, [.. photo.AssetTags
                .Where(link => link.Source is TagSource.Subject or TagSource.Detection)
                .Select(link => link.Tag.Name).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)]))
            .Where(photo => photo.Keywords.Count > 0)
            .ToList();
        var answer = await SendAsync<LightroomAiKeywordsAnswer>(LightroomBridgeProtocol.Commands.AiKeywords,
            new LightroomAiKeywordsCommand(shootingId, catalogPath, LightroomBridgeProtocol.AiKeywordParent, photos), photos.Count, cancellationToken);
        if (answer is null)
            return new(LightroomAiKeywordsStatus.NotConnected, 0, 0);
        if (answer.Error is { } error)
            return new(LightroomAiKeywordsStatus.Failed, answer.Written, answer.Unchanged, error);
        if (answer.Written == 0 && answer.NotInLightroom.Count > 0)
            return new(LightroomAiKeywordsStatus.NotInLightroom, 0, answer.Unchanged);
        return new(answer.Written > 0 ? LightroomAiKeywordsStatus.Written : LightroomAiKeywordsStatus.UpToDate, answer.Written, answer.Unchanged);
    }

    /// <inheritdoc />
    public async Task<LightroomShootingStatus> GetStatusAsync(Guid shootingId, CancellationToken cancellationToken = default)
    {
        using var scope = scopes.CreateScope();
        var services = scope.ServiceProvider;
        var shooting = await services.GetRequiredService<IShootingRepository>().GetByIdAsync(shootingId, cancellationToken)
            ?? throw new InvalidOperationException($"Shooting {shootingId} was not found.");
        var place = await PlaceAsync(services, shooting, cancellationToken);
        var photos = Pictures(place.Assets);
        var here = photos.Select(photo => new FileInfo(PathOf(place, photo))).Where(file => file.Exists).ToList();
        var catalogPath = LightroomCatalogFolder.Find(place.Folder);
        var connected = bridge.IsConnected && catalogPath is not null
            && bridge.Plugin?.CatalogPath is { Length: > 0 } open && LibraryRoots.PathsMatch(open, catalogPath);
        return new(LightroomCounters.From(photos), connected, SmartPreviews(catalogPath), here.Count, here.Sum(file => file.Length));
    }

    /// <summary>
    /// Takes one picture Lightroom exported as the photo's edit: written into the shooting's Output
    /// folder under the photo's name and linked as its edited version.
    /// </summary>
    /// <exception cref="FileNotFoundException">The export needs the original, and it is not here.</exception>
    /// <exception cref="InvalidOperationException">What was given is no picture the studio reads.</exception>
    public async Task<LightroomExportTaken> AcceptExportAsync(Asset photo, string root, Stream content, bool needsOriginal,
        string? format, CancellationToken cancellationToken)
    {
        using var scope = scopes.CreateScope();
        var services = scope.ServiceProvider;
        var shooting = await services.GetRequiredService<IShootingRepository>().GetByIdAsync(photo.ShootingId ?? Guid.Empty, cancellationToken);
        if (shooting is null)
            return new(photo, string.Empty, 0);
        if (needsOriginal && (photo.RelativePath is null || !File.Exists(Path.Combine(root, photo.RelativePath))))
            throw new FileNotFoundException("The original of the export is not on this machine.", photo.RelativePath);

        var place = await PlaceAsync(services, shooting, cancellationToken);
        var output = Directory.CreateDirectory(Path.Combine(place.Folder, OutputFolderName)).FullName;
        var target = Path.Combine(output, photo.FileName + (format ?? ".jpg"));
        // Written aside under a dot name, which the export watcher passes over, and moved in whole.
        var staging = Path.Combine(output, $".{Path.GetFileName(target)}.{Guid.NewGuid():N}");
        await using (var file = File.Create(staging))
            await content.CopyToAsync(file, cancellationToken);
        File.Move(staging, target, overwrite: true);

        if (await LinkAsync(services, place, photo, target, cancellationToken) is null)
        {
            File.Delete(target);
            throw new InvalidOperationException("The export is no picture the studio reads.");
        }

        var linked = await services.GetRequiredService<IAssetRepository>().GetByIdAsync(photo.Id, cancellationToken) ?? photo;
        return new(linked, target, 1);
    }

    /// <summary>
    /// Links each picture in the shooting's Output folder to the photo it is named after, as that
    /// photo's edited version; gives how many photos changed.
    /// </summary>
    public async Task<int> LinkExportsAsync(Guid shootingId, CancellationToken cancellationToken = default)
    {
        using var scope = scopes.CreateScope();
        var services = scope.ServiceProvider;
        if (await services.GetRequiredService<IShootingRepository>().GetByIdAsync(shootingId, cancellationToken) is not { } shooting)
            return 0;
        var place = await PlaceAsync(services, shooting, cancellationToken);
        var output = Path.Combine(place.Folder, OutputFolderName);
        if (!Directory.Exists(output))
            return 0;

        // Photos of the same name cannot tell which of them an export is of.
        var byName = Pictures(place.Assets).GroupBy(photo => photo.FileName, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1).ToDictionary(group => group.Key, group => group.Single(), StringComparer.OrdinalIgnoreCase);
        var changed = 0;
        foreach (var export in Directory.EnumerateFiles(output, "*", SearchOption.AllDirectories)
                     .Where(path => !Path.GetFileName(path).StartsWith('.') && !EditedVersionArchive.IsSuperseded(path)
                         && MediaFileTypes.Classify(path) is AssetMediaType.Photo)
                     .OrderBy(File.GetLastWriteTimeUtc))
        {
            if (byName.TryGetValue(Path.GetFileNameWithoutExtension(export), out var photo)
                && await LinkAsync(services, place, photo, export, cancellationToken) == true)
                changed++;
        }

        return changed;
    }

    public void Dispose()
    {
        foreach (var watcher in _watchers.Values)
            watcher.Dispose();
        _watchers.Clear();
    }

    /// <summary>Where a shooting lies: its assets, the library root that holds them, and its folder.</summary>
    internal sealed record ShootingPlace(Shooting Shooting, IReadOnlyList<Asset> Assets, string Root, string Folder);

    /// <summary>The shooting's assets, the root that holds them and the shooting's folder under it.</summary>
    internal static async Task<ShootingPlace> PlaceAsync(IServiceProvider services, Shooting shooting, CancellationToken cancellationToken)
    {
        var assets = await services.GetRequiredService<IAssetRepository>()
            .QueryAsync(new AssetQuery { ShootingId = shooting.Id }, cancellationToken);
        var roots = await services.GetRequiredService<ISettingsRepository>().GetLibraryRootsAsync(cancellationToken);
        var root = LibraryRoots.Of(roots, assets.Select(asset => asset.RelativePath));
        var folder = Path.Combine(root, LibraryPathBuilder.ShootingRelativeFolder(assets, shooting).Replace('/', Path.DirectorySeparatorChar));
        return new(shooting, assets, root, folder);
    }

    /// <summary>The shooting's pictures: not trashed, and with a place in the library.</summary>
    internal static List<Asset> Pictures(IEnumerable<Asset> assets) =>
        [.. assets.Where(asset => AssetKind.Of(asset) == AssetMediaType.Photo && asset.TrashedAt is null && asset.RelativePath is not null)];

    internal static string PathOf(ShootingPlace place, Asset photo) =>
        Path.GetFullPath(Path.Combine(place.Root, photo.RelativePath!));

    /// <summary>A picture as Lightroom is told of it, with the marks the catalog holds.</summary>
    internal static LightroomOpenPhoto OpenPhoto(ShootingPlace place, Asset photo) =>
        new(photo.Id, photo.ContentHash, PathOf(place, photo),
            new LightroomPhotoState(photo.Id, photo.EditorPick ?? EditorPick.None, photo.Rating ?? 0, photo.ColorLabel, AssetMarkWrites.HumanKeywords(photo)));

    /// <summary>
    /// Links the file as the photo's edit, keeping the edit it replaces: true when linked, false
    /// when it is the edit already linked, null when it is no readable picture.
    /// </summary>
    private async Task<bool?> LinkAsync(IServiceProvider services, ShootingPlace place, Asset photo, string path, CancellationToken cancellationToken)
    {
        var hasher = services.GetRequiredService<IContentHasher>();
        var hash = await hasher.ComputeHashAsync(path, null, cancellationToken);
        if (hash == photo.EditedContentHash)
            return false;

        var thumbnails = services.GetRequiredService<IThumbnailService>();
        if (await thumbnails.GenerateAsync(path, AssetMediaType.Photo, hash, cancellationToken) is null)
            return null;
        await thumbnails.GeneratePreviewAsync(path, AssetMediaType.Photo, hash, cancellationToken);

        var relative = Path.GetRelativePath(place.Root, path).Replace('\\', '/');
        await EditedVersionArchive.KeepSupersededAsync(photo, hash, relative, place.Root, hasher, logger, cancellationToken);
        await services.GetRequiredService<IAssetLocationRepository>().SetEditedVersionAsync(photo.Id, hash, relative, cancellationToken);
        LogExportLinked(logger, photo.Id, relative);
        return true;
    }

    /// <summary>Takes the Output folder's exports in whenever they change, for as long as the program runs.</summary>
    private void WatchExports(Guid shootingId, string folder)
    {
        Directory.CreateDirectory(Path.Combine(folder, OutputFolderName));
        _watchers.GetOrAdd(shootingId, id => new ExportFolderWatcher(folder, () => _ = LinkQuietlyAsync(id)));
    }

    private async Task LinkQuietlyAsync(Guid shootingId)
    {
        try
        {
            await LinkExportsAsync(shootingId);
        }
        catch (Exception exception)
        {
            LogExportsNotLinked(logger, shootingId, exception);
        }
    }

    /// <summary>Sends a command and reads its answer; null when Lightroom did not answer in time.</summary>
    private async Task<T?> SendAsync<T>(string command, object payload, int photoCount, CancellationToken cancellationToken) where T : class
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(OpenTimeout(photoCount));
        try
        {
            var answer = await bridge.SendAsync(command, payload, timeout.Token);
            return answer.Deserialize<T>(LightroomBridgeProtocol.Json);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>The smart previews the catalog holds, or null where it has none.</summary>
    private static int? SmartPreviews(string? catalogPath)
    {
        var folder = catalogPath is null ? null : Path.ChangeExtension(catalogPath, null) + " Smart Previews.lrdata";
        return folder is not null && Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*.dng", SearchOption.AllDirectories).Count()
            : null;
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Lightroom opened shooting {ShootingId}: {Added} added, {Found} already there, {Missing} missing.")]
    private static partial void LogOpened(ILogger logger, Guid shootingId, int added, int found, int missing);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The Lightroom catalog of shooting {ShootingId} could not be asked for in the cloud storage; the catalog here is used.")]
    private static partial void LogRestoreFailed(ILogger logger, Guid shootingId, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "Linked the Lightroom export {Path} as the edit of asset {AssetId}.")]
    private static partial void LogExportLinked(ILogger logger, Guid assetId, string path);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The Lightroom exports of shooting {ShootingId} could not be taken in; the next change tries again.")]
    private static partial void LogExportsNotLinked(ILogger logger, Guid shootingId, Exception exception);
}

/*
 * Deletes the files left on disk by purged assets and then clears what depended on them.
 * RemoveAsync resolves each asset's file under its source root and deletes it. Next it deletes
 * sidecars in the folders it touched, unless media with the same stem survives. It then clears the
 * thumbnail, preview, failure-marker and proxy caches for hashes the catalog no longer returns.
 * Last, it removes folders left empty, stopping at configured and connected roots. Byte totals
 * pass through ref parameters, and a media file that can't be deleted is counted as kept instead
 * of failing the run.
 */
using ZalviRel.Core.Enums.Media;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Media;
using ZalviRel.Core.Media.Checks;
using ZalviRel.Core.Media.Videos;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Interfaces.Archive;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Media.Sources;
using ZalviRel.Media.Thumbnails;
using ZalviRel.Media.Videos;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Media.Maintenance;

/// <inheritdoc cref="IPurgedFileCleanup" />
public sealed partial class PurgedFileCleanup(
    ISettingsRepository settings,
    IArchiveDriveScanner archiveDrives,
    IAssetHashRepository catalog,
    ILogger<PurgedFileCleanup> logger) : IPurgedFileCleanup
{
    private readonly ISettingsRepository _settings = settings;
    private readonly IArchiveDriveScanner _archiveDrives = archiveDrives;
    private readonly IAssetHashRepository _catalog = catalog;
    private readonly ILogger<PurgedFileCleanup> _logger = logger;

    /// <inheritdoc />
    public async Task<PurgedFileCleanupResult> RemoveAsync(
        IReadOnlyList<Asset> assets,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(assets);

        var files = 0;
        var cacheFiles = 0;
        long bytesFreed = 0;
        var keptPaths = new List<string>();

        // Every non-empty original, edited and look hash of the purged assets, compared ignoring
        // case, becomes a candidate for cache removal. For example, an asset with ContentHash "A1"
        // and no edited or look hash contributes only "A1".
        var claimedHashes = assets
            .SelectMany(static asset => new[] { asset.ContentHash, asset.EditedContentHash, asset.LookContentHash })
            .Where(static hash => !string.IsNullOrEmpty(hash))
            .Select(static hash => hash!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Full paths deleted in this run, so the sidecar pass can tell media that went from media
        // that is still present.
        var removedMedia = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var touchedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var asset in assets)
        {
            // An asset whose root can't be resolved is skipped without being counted as removed or
            // kept.
            if (await SourceRoots.ResolveAsync(_settings, _archiveDrives, asset.StorageLocation, asset.ArchiveTargetId,
                    asset.RelativePath, cancellationToken) is not { } root)
            {
                continue;
            }

            // A relative path that escapes its root is logged and skipped; it is not added to
            // keptPaths.
            if (Inside(root, asset.RelativePath!) is not { } path)
            {
                LogRefusedOutsideRoot(asset.RelativePath!);
                continue;
            }

            // A file that is already gone is neither counted nor marks its folder as touched.
            if (!File.Exists(path))
            {
                continue;
            }

            try
            {
                // The length is read first but added only after the delete succeeds, so bytesFreed
                // never includes a file that stayed.
                var length = new FileInfo(path).Length;
                File.Delete(path);
                bytesFreed += length;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A locked or denied file is left as is and recorded as kept; its folder isn't
                // marked as touched either.
                keptPaths.Add(path);
                continue;
            }

            // Only folders that really lost media are recorded, so the sidecar and empty-folder
            // passes revisit just those.
            files++;
            removedMedia.Add(path);
            if (Path.GetDirectoryName(path) is { Length: > 0 } directory)
            {
                touchedDirectories.Add(directory);
            }
        }

        // Sidecars next, and only those whose media is gone too.
        foreach (var root in touchedDirectories
                     .Select(static directory => Path.TrimEndingDirectorySeparator(directory))
                     .ToHashSet(StringComparer.OrdinalIgnoreCase))
        {
            // A sidecar is any file whose extension, ignoring case, is listed in
            // MediaSidecars.Extensions.
            foreach (var sidecar in Directory.EnumerateFiles(root).Where(static file =>
                         MediaSidecars.Extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)))
            {
                // For example, after clip.mov is deleted, clip.xmp is removed, but if clip.mp4
                // still sits beside it, clip.xmp stays.
                if (removedMedia.Contains(sidecar) || SharedWithASurvivor(sidecar, removedMedia))
                {
                    continue;
                }

                // A sidecar that is missing or can't be deleted is skipped silently and isn't
                // added to keptPaths.
                if (!Delete(sidecar, ref bytesFreed))
                {
                    continue;
                }

                files++;
                if (Path.GetDirectoryName(sidecar) is { Length: > 0 } directory)
                {
                    touchedDirectories.Add(directory);
                }
            }
        }

        // Derivatives for fully-purged content hashes.
        var stillClaimed = await _catalog.GetExistingHashesAsync(claimedHashes, cancellationToken);
        // Caches are cleared only for hashes absent from what GetExistingHashesAsync returns.
        foreach (var hash in claimedHashes.Where(hash => !stillClaimed.Contains(hash)))
        {
            cacheFiles += DeleteCached(hash, ref bytesFreed);
        }

        // Newly-empty folders go, bounded by the archive root / working folders.
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // These two settings, when non-empty, are folders the upward walk must never delete;
        // trimming the trailing separator lets them match the trimmed FullName in
        // DeleteEmptyUpward.
        foreach (var key in new[] { "WorkingRoot", "LibraryRoot" })
        {
            if (await _settings.GetValueAsync(key, cancellationToken) is { Length: > 0 } settingRoot)
            {
                roots.Add(Path.TrimEndingDirectorySeparator(settingRoot));
            }
        }
        // Connected archive drives add their root paths as stopping points too.
        roots.UnionWith((await _archiveDrives.GetConnectedTargetsAsync(cancellationToken)).Select(static drive => drive.RootPath));

        // Longest paths first, so C:\a\b\c is emptied and removed before C:\a\b is checked.
        foreach (var directory in touchedDirectories.OrderByDescending(static directory => directory.Length))
        {
            DeleteEmptyUpward(directory, roots);
        }

        LogCleanedUp(files, cacheFiles, keptPaths.Count);

        // The kept count covers only media files whose delete threw, not failed sidecars or
        // caches.
        return new PurgedFileCleanupResult(files, cacheFiles, bytesFreed, keptPaths.Count);
    }

    /// <summary>
    /// The file under <paramref name="root"/> that <paramref name="relativePath"/> says it is, or
    /// <see langword="null"/> when it reaches back out of that tree.
    /// </summary>
    private static string? Inside(string root, string relativePath)
    {
        // The prefix ends in exactly one separator, so a root of C:\Media doesn't accept
        // C:\Media2\x.jpg.
        var containing = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // GetFullPath collapses ".." segments, so with root C:\Media the path "../Other/x.jpg"
        // becomes C:\Other\x.jpg, which fails the prefix test and yields null. A rooted relative
        // path replaces the root in Combine and fails the same way.
        var resolved = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));

        return resolved.StartsWith(containing, StringComparison.OrdinalIgnoreCase) ? resolved : null;
    }

    /// <summary>
    /// True when a surviving file in the same folder still belongs to this sidecar's stem —
    /// a re-shoot, a proxy, any longer-extension take that wasn't part of this purge. A sidecar
    /// is only bound to the media it describes, so no survivor means no anchor.
    /// </summary>
    private static bool SharedWithASurvivor(string sidecar, HashSet<string> removedMedia)
    {
        // Without a readable folder there is no survivor, so the sidecar may be deleted.
        var directory = Path.GetDirectoryName(sidecar);
        if (directory is null || !Directory.Exists(directory))
        {
            return false;
        }

        var stem = Path.GetFileNameWithoutExtension(sidecar);

        try
        {
            // A neighbour with the same stem counts as a survivor only if it isn't a sidecar
            // itself and wasn't deleted in this run.
            return Directory.EnumerateFiles(directory, stem + ".*")
                .Any(neighbour => !MediaSidecars.Extensions.Contains(Path.GetExtension(neighbour), StringComparer.OrdinalIgnoreCase)
                    && !removedMedia.Contains(neighbour));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // When the folder can't be read, the sidecar is treated as anchored and kept.
            return true;
        }
    }

    /// <summary>
    /// Totals the freed bytes locally and adds them to the caller's sum once; the return value is
    /// the number of cache files deleted.
    /// </summary>
    private static int DeleteCached(string hash, ref long bytes)
    {
        var removed = 0;
        long bytesBefore = 0;

        foreach (var path in CachePaths(hash))
        {
            if (Delete(path, ref bytesBefore))
            {
                removed++;
            }
        }

        bytes += bytesBefore;
        return removed;
    }

    /// <summary>
    /// The caches derived from <paramref name="hash"/>.
    /// </summary>
    private static IEnumerable<string> CachePaths(string hash)
    {
        // An invalid hash yields no paths, so no cache path is ever built from it.
        if (!ThumbnailCache.IsValidHash(hash))
        {
            yield break;
        }

        yield return ThumbnailCache.BuildPath(ThumbnailDefaults.DefaultCacheRoot(), hash);
        yield return ThumbnailCache.BuildPath(ThumbnailDefaults.DefaultPreviewCacheRoot(), hash);

        // Attempt memory lives with the representation it describes: once the source is
        // gone, both rules describe work that no longer exists.
        yield return ThumbnailCache.BuildFailureMarkerPath(ThumbnailDefaults.DefaultCacheRoot(), hash);
        yield return ThumbnailCache.BuildFailureMarkerPath(ThumbnailDefaults.DefaultPreviewCacheRoot(), hash);

        // One proxy path per ProxyArtifact value, on top of the four thumbnail-side paths above.
        foreach (var artifact in Enum.GetValues<ProxyArtifact>())
        {
            yield return ProxyCache.BuildPath(ProxyDefaults.DefaultCacheRoot(), hash, artifact);
        }
    }

    /// <summary>
    /// Returns true only when the file existed and was deleted; only then is its length added to
    /// bytes.
    /// </summary>
    private static bool Delete(string path, ref long bytes)
    {
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists)
            {
                return false;
            }

            var length = file.Length;
            file.Delete();
            bytes += length;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Climbs from the folder toward the filesystem root, deleting each folder that exists, isn't
    /// in roots and holds no files or subfolders. It stops at the first folder that fails one of
    /// these tests.
    /// </summary>
    private static void DeleteEmptyUpward(string directory, HashSet<string> roots)
    {
        try
        {
            var current = new DirectoryInfo(directory);
            while (current.Exists
                   && !roots.Contains(Path.TrimEndingDirectorySeparator(current.FullName))
                   && !current.EnumerateFileSystemInfos().Any())
            {
                // The parent is taken before Delete, because the walk continues from it once the
                // current folder is gone.
                var parent = current.Parent;
                current.Delete();

                // A null parent means the filesystem root was reached, so there is nothing left to
                // climb.
                if (parent is null)
                {
                    return;
                }

                current = parent;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable or locked folder stays wherever it is.
        }
    }

    // ---------------------------------------------------------------- logging

    [LoggerMessage(Level = LogLevel.Information, Message = "Purge cleanup: removed {Files} file(s) and {CacheFiles} cached file(s), kept {Kept}.")]
    private partial void LogCleanedUp(int files, int cacheFiles, int kept);

    /// <summary>
    /// The warning shows the relative path as the asset stored it, not the resolved path.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Kept {RelativePath}: it does not resolve below the root it belongs to.")]
    private partial void LogRefusedOutsideRoot(string relativePath);
}

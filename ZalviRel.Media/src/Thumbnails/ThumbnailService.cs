using System.IO;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Media;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Storage;
using ZalviRel.Interfaces.Archive;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Media.Sources;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Media.Thumbnails;

/// <summary>Cache and source resolution. Generation is caller-owned work run on the media actor.</summary>
public sealed partial class ThumbnailService(ISettingsRepository settings, IArchiveDriveScanner archiveDrives, ILogger<ThumbnailService> logger, string? cacheRoot = null,
    string? previewCacheRoot = null) : IThumbnailService
{
    private readonly string _cacheRoot = cacheRoot ?? Core.Media.ThumbnailDefaults.DefaultCacheRoot();
    private readonly string _previewCacheRoot = previewCacheRoot ?? Core.Media.ThumbnailDefaults.DefaultPreviewCacheRoot();

    public string? TryGetCachedPath(string contentHash) => TryGetCached(_cacheRoot, contentHash);

    public string? TryGetCachedPreviewPath(string contentHash) => TryGetCached(_previewCacheRoot, contentHash);

    /// <summary>
    /// True when the decoder already refused this exact content. Callers should not queue it, and the view should
    /// fall back to the format icon instead of busy-looping a work item that cannot succeed.
    /// </summary>
    public bool IsUnsupported(string contentHash)
    {
        var now = DateTime.UtcNow;
        // Either tier's marker counts, so a refusal in one tier hides the content in both.
        return ThumbnailCache.IsMarkedUnsupported(_cacheRoot, contentHash, now)
            || ThumbnailCache.IsMarkedUnsupported(_previewCacheRoot, contentHash, now);
    }

    /// <summary>Snapshot-free entry point: the caller already holds the data it wants to thumbnail.</summary>
    public Task<string?> GenerateAsync(string sourcePath, AssetMediaType mediaType, string contentHash,
        CancellationToken cancellationToken = default) =>
        GenerateCoreAsync(_cacheRoot, longEdgePixels: ThumbnailDefaults.LongEdgePixels, jpegQuality: ThumbnailDefaults.JpegQuality, sourcePath, mediaType, contentHash, cancellationToken);

    public Task<string?> GeneratePreviewAsync(string sourcePath, AssetMediaType mediaType, string contentHash,
        CancellationToken cancellationToken = default) =>
        GenerateCoreAsync(_previewCacheRoot, longEdgePixels: 2560, jpegQuality: ThumbnailDefaults.PreviewJpegQuality, sourcePath, mediaType, contentHash, cancellationToken);

    public Task<string?> GetOrCreateAsync(Asset asset, string? contentHash = null, CancellationToken cancellationToken = default) =>
        GetOrCreateCoreAsync(asset, contentHash, _cacheRoot, longEdgePixels: ThumbnailDefaults.LongEdgePixels, jpegQuality: ThumbnailDefaults.JpegQuality, cancellationToken);

    public Task<string?> GetOrCreatePreviewAsync(Asset asset, string? contentHash = null, CancellationToken cancellationToken = default) =>
        GetOrCreateCoreAsync(asset, contentHash, _previewCacheRoot, longEdgePixels: 2560, jpegQuality: ThumbnailDefaults.PreviewJpegQuality, cancellationToken);

    private static string? TryGetCached(string cacheRoot, string? contentHash)
    {
        // A cached file is reusable only when it was produced from exactly these bytes.
        if (!ThumbnailCache.IsValidHash(contentHash))
            return null;
        // The hash was validated above, so the null-forgiving operator cannot hide a null.
        var path = ThumbnailCache.BuildPath(cacheRoot, contentHash!);
        return File.Exists(path) ? path : null;
    }

    private async Task<string?> GenerateCoreAsync(string cacheRoot, int? longEdgePixels, int jpegQuality, string sourcePath, AssetMediaType mediaType,
        string contentHash, CancellationToken cancellationToken)
    {
        if (!ThumbnailCache.IsValidHash(contentHash))
            return null;
        // Audio has no visual frame, and no placeholder is faked.
        if (mediaType == AssetMediaType.Audio)
            return null;

        var finalPath = ThumbnailCache.BuildPath(cacheRoot, contentHash);
        if (File.Exists(finalPath))
            return finalPath;
        // A decoder refused this content before. Asking again only restarts the work the actor was told to do once.
        if (ThumbnailCache.IsMarkedUnsupported(cacheRoot, contentHash, DateTime.UtcNow))
            return null;
        // A unique temp name per attempt lets concurrent generators for the same hash avoid
        // clobbering each other's partial output.
        var tempPath = $"{finalPath}.{Guid.NewGuid():N}.tmp.jpg";
        try
        {
            // Cancellation is checked before any directory or file is created.
            cancellationToken.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);
            if (mediaType == AssetMediaType.Video)
            {
                var ffmpeg = await Media.Videos.FfmpegTools.ResolveFfmpegPathAsync(settings, cancellationToken);
                if (!await VideoThumbnailGenerator.TryGenerateAsync(ffmpeg, sourcePath, tempPath, longEdgePixels, cancellationToken))
                {
                    // ffmpeg may legitimately produce no frame from a valid file (audio-only, zero duration), so this is
                    // deliberately NOT marked unsupported.
                    FileCleanup.TryDelete(tempPath);
                    LogGenerationRefused(sourcePath);
                    return null;
                }
            }
            else
            {
                // ImageMagick decode is CPU-bound, so it runs off the caller's context.
                await Task.Run(() => PhotoThumbnailGenerator.Generate(sourcePath, tempPath, longEdgePixels, jpegQuality), cancellationToken);
            }

            // Two requests may race for the same hash; the first rename wins. A losing process only had to do the work again.
            try { File.Move(tempPath, finalPath); }
            catch (IOException) when (File.Exists(finalPath)) { FileCleanup.TryDelete(tempPath); }
            return finalPath;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            FileCleanup.TryDelete(tempPath);
            LogGenerationCrashed(sourcePath, exception);
            // Only when the decoder refused this *content*. A resource failure (memory, handles, disk) is about the
            // machine, not the file, and recording it would pin a healthy asset to its fallback icon after the machine
            // recovers.
            if (IsAboutTheFile(exception))
                ThumbnailCache.MarkUnsupported(cacheRoot, contentHash, exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Resolves the *current* file row and derives everything else, so a queued request reflects the asset as it is
    /// now, never the moment it was queued. Returns null on an unknown content hash or a missing source file.
    /// </summary>
    private async Task<string?> GetOrCreateCoreAsync(Asset asset, string? requestedHash, string cacheRoot, int? longEdgePixels,
        int jpegQuality, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(asset);
        // A null requested hash means the asset's own content.
        var contentHash = requestedHash ?? asset.ContentHash;
        // The edited output shares the asset's attachment set, so its hash must pass this check as well (and its
        // preview tier); otherwise an approved edit would fall back to an icon.
        var edited = contentHash != asset.ContentHash && contentHash == asset.EditedContentHash;
        // Any other hash belongs to neither the asset nor its edit, so nothing is generated for
        // it.
        if (!edited && contentHash != asset.ContentHash)
            return null;

        var cached = TryGetCached(cacheRoot, contentHash);
        if (cached is not null)
            return cached;
        // The marker is checked before the source root is resolved, which avoids drive scans for
        // content already known to fail.
        if (ThumbnailCache.IsMarkedUnsupported(cacheRoot, contentHash, DateTime.UtcNow))
            return null;

        // Only an asset carrying an edited output generates from it.
        var relativePath = edited ? asset.EditedRelativePath : asset.RelativePath;
        if (relativePath is null)
            return null;
        // The root is always resolved from the asset's own storage location, even for the edited
        // output.
        var root = await ResolveRootAsync(asset, cancellationToken);
        if (root is null)
            return null;
        var sourcePath = Path.Combine(root, relativePath);
        if (!File.Exists(sourcePath))
            return null;

        // The edited output is always treated as a photo, whatever kind the original asset is.
        var mediaType = edited ? AssetMediaType.Photo : AssetKind.Of(asset);
        return await GenerateCoreAsync(cacheRoot, longEdgePixels, jpegQuality, sourcePath, mediaType, contentHash, cancellationToken);
    }

    private Task<string?> ResolveRootAsync(Asset asset, CancellationToken cancellationToken)
        => SourceRoots.ResolveAsync(settings, archiveDrives, asset.StorageLocation, asset.ArchiveTargetId, asset.RelativePath, cancellationToken);

    /// <summary>
    /// True when the codec failed on THIS content rather than a resource running out. Codec failures can surface as
    /// plain exceptions at the interop boundary, which is why the check is a denylist of resource failures and not a
    /// list of thrown codec types.
    /// </summary>
    private static bool IsAboutTheFile(Exception exception) =>
        exception is not (IOException or UnauthorizedAccessException or OutOfMemoryException);

    [LoggerMessage(Level = LogLevel.Warning, Message = "ffmpeg produced no thumbnail for '{SourcePath}'.")]
    private partial void LogGenerationRefused(string sourcePath);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Thumbnail generation failed for '{SourcePath}'.")]
    private partial void LogGenerationCrashed(string sourcePath, Exception exception);
}

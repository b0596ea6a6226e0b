using ZalviRel.Core.Enums.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Media.Thumbnails;

namespace ZalviRel.Media.Portfolio;

/// <summary>Publisher-side on-disk cache of display renditions, keyed by content hash and
/// sharded by the hash's first two characters like the thumbnail cache.</summary>
public static class PortfolioRenditionCache
{
    /// <summary>
    /// Example: hash "ab12…", size Large, Jpeg, Watermarked gives cacheRoot/ab/ab12….large.wm.jpg;
    /// Plain drops ".wm" so both variants sit side by side.
    /// </summary>
    public static string BuildPath(String cacheRoot, String contentHash, RenditionSize size, RenditionFormat format, RenditionVariant variant)
    {
        // The thumbnail cache's hash gate, because this joins the hash into a path like it does.
        if (!ThumbnailCache.IsValidHash(contentHash))
            throw new ArgumentException($"'{contentHash}' is not a valid content hash.", nameof(contentHash));

        var extension = format switch
        {
            RenditionFormat.Avif => "avif",
            RenditionFormat.Jpeg => "jpg",
            _ => throw new ArgumentOutOfRangeException(nameof(format))
        };

        // The two-character shard needs the validated hash to be at least two characters long.
        return Path.Combine(cacheRoot, contentHash.Substring(0, 2),
            $"{contentHash}.{size.ToString().ToLowerInvariant()}{(variant == RenditionVariant.Plain ? "" : ".wm")}.{extension}");
    }

    /// <summary>
    /// Same shard and hash gate as BuildPath; only one video rendition exists per hash, so no size
    /// or format goes into the name.
    /// </summary>
    public static string BuildVideoPath(string cacheRoot, string contentHash)
    {
        return ThumbnailCache.IsValidHash(contentHash)
            ? Path.Combine(cacheRoot, contentHash.Substring(0, 2), contentHash + ".video.mp4")
            : throw new ArgumentException($"'{contentHash}' is not a valid content hash.", nameof(contentHash));
    }

    /// <summary>Delete the whole cache tree; false when it doesn't exist.</summary>
    public static bool Clear(String cacheRoot)
    {
        if (!Directory.Exists(cacheRoot))
            return false;

        // Removes every shard and file under the root, not just renditions; the root itself goes
        // too.
        Directory.Delete(cacheRoot, recursive: true);
        return true;
    }
}

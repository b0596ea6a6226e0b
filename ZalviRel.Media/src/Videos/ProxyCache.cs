/*
 * Maps a content hash and an artifact kind to that artifact's cache file path and MIME type. Paths
 * are grouped into subfolders named after the hash's first two characters.
 */
using ZalviRel.Core.Enums.Media;
using ZalviRel.Media.Thumbnails;

namespace ZalviRel.Media.Videos;

public static class ProxyCache
{
    /// <summary>
    /// An enum value with no case here, such as an undefined cast integer, throws instead of
    /// producing a path.
    /// </summary>
    private static string Suffix(ProxyArtifact artifact) => artifact switch
    {
        ProxyArtifact.Video => ".proxy.mp4",
        ProxyArtifact.Filmstrip => ".filmstrip.jpg",
        ProxyArtifact.Waveform => ".waveform.png",
        _ => throw new ArgumentOutOfRangeException(nameof(artifact), artifact, null)
    };

    public static string ContentType(ProxyArtifact artifact) => artifact switch
    {
        ProxyArtifact.Video => "video/mp4",
        ProxyArtifact.Filmstrip => "image/jpeg",
        ProxyArtifact.Waveform => "image/png",
        _ => throw new ArgumentOutOfRangeException(nameof(artifact), artifact, null)
    };

    public static string BuildPath(
        string cacheRoot,
        string contentHash,
        ProxyArtifact artifact)
    {
        if (!ThumbnailCache.IsValidHash(contentHash))
        {
            throw new ArgumentException(
                $"'{contentHash}' is not a valid content hash.", nameof(contentHash));
        }

        // The hash is validated before the two-character slice is taken. For a hash beginning "ab"
        // and the Filmstrip artifact, the result is cacheRoot/ab/<hash>.filmstrip.jpg.
        return Path.Combine(
            cacheRoot,
            contentHash[..2],
            contentHash + Suffix(artifact));
    }
}

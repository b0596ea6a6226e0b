using ZalviRel.CatalogClient.Http;
using ZalviRel.Core.Media;
using ZalviRel.Media.Thumbnails;

namespace ZalviRel.Desktop.Media;

/// <summary>
/// Pulls a visual the server renders into this machine's hash cache, keyed the same way a
/// local render would be — so the `thumb` scheme finds it on the next request.
/// </summary>
public sealed class ServerMediaFetcher
{
    private readonly CatalogHttpClient client;
    private readonly string? thumbnailRoot;
    private readonly string? previewRoot;

    public ServerMediaFetcher(CatalogHttpClient client, string? thumbnailRoot = null, string? previewRoot = null)
    {
        this.client = client;
        this.thumbnailRoot = thumbnailRoot;
        this.previewRoot = previewRoot;
    }

    /// <summary>Streams the rendered JPEG to its canonical cache file. False — with nothing written — when the server has no visual for the asset either.</summary>
    public async Task<bool> FetchAsync(string contentHash, bool preview, CancellationToken cancellationToken = default)
    {
        // The hash flows into the request path and the cache path; both must stay inside
        // their own directories.
        if (!ThumbnailCache.IsValidHash(contentHash))
        {
            return false;
        }

        // A null response means the server has no visual for this hash, and nothing is written.
        using var response = await client.StreamOrNullAsync($"media/{contentHash}?preview={(preview ? "true" : "false")}", cancellationToken);

        if (response is null)
        {
            return false;
        }

        // Each root falls back to the default cache root when none was injected, so the path
        // matches where a local render would go.
        var root = preview ? previewRoot ?? ThumbnailDefaults.DefaultPreviewCacheRoot() : thumbnailRoot ?? ThumbnailDefaults.DefaultCacheRoot();
        var target = ThumbnailCache.BuildPath(root, contentHash);

        // The null-forgiving operator relies on BuildPath always returning a path that has a
        // parent directory.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        // Written to a sibling then renamed: the scheme can never open a half-copied
        // file, and a cancelled copy leaves no partial file behind.
        var partial = $"{target}.{Guid.NewGuid():N}.part";

        try
        {
            await using (var file = File.Create(partial))
            {
                await response.Content.CopyToAsync(file, cancellationToken);
            }

            // Overwrite lets a fetch replace a file another writer finished meanwhile, instead of
            // throwing.
            File.Move(partial, target, overwrite: true);

            return true;
        }
        finally
        {
            // After a successful move the partial no longer exists, and File.Delete does not throw
            // on a missing file, so this only cleans up after a failure.
            File.Delete(partial);
        }
    }
}

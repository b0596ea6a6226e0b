using System.Collections.Concurrent;
using ZalviRel.CatalogClient;
using ZalviRel.CatalogClient.Http;
using ZalviRel.Core.Enums.Media;
using ZalviRel.Core.Media;
using ZalviRel.Desktop.Platform;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Media.Sources;
using ZalviRel.Media.Thumbnails;
using ZalviRel.Media.Videos;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Photino.Blazor;
using Photino.NET;

namespace ZalviRel.Desktop.Media;

/// <summary>
/// Registers and implements the `thumb`, `preview` and `proxy` schemes the UI loads media
/// through. Each URL carries the content hash; a cache miss answers with an empty body and
/// queues a background fill.
/// </summary>
internal static partial class MediaSchemeHandlers
{
    /// <summary>Hashes with a render or a server fetch already running — keeps rapid repeated requests for the same tile from stacking identical work.</summary>
    static readonly ConcurrentDictionary<string, byte> InFlightCacheFills = new();

    internal static void Register(PhotinoBlazorApp app, DesktopCompanionWindow companion)
    {
        // Each handler is wrapped once and the same delegate instance goes to both windows, so the
        // main and companion windows serve identical behaviour.
        var thumb = Guard(app, CreateMediaSchemeHandler(app, preview: false));
        var preview = Guard(app, CreateMediaSchemeHandler(app, preview: true));
        var proxy = Guard(app, CreateProxySchemeHandler(app));

        app.MainWindow.RegisterCustomSchemeHandler("thumb", thumb);
        app.MainWindow.RegisterCustomSchemeHandler("preview", preview);
        app.MainWindow.RegisterCustomSchemeHandler("proxy", proxy);

        // The companion window gets the same three schemes; a scheme left out here would fail to
        // load in that window only.
        companion.SchemeHandlers =
        [
            new CustomScheme("thumb", thumb),
            new CustomScheme("preview", preview),
            new CustomScheme("proxy", proxy),
        ];
    }

    /// <summary>Wraps a handler so an exception is logged and answered with an empty body instead of escaping.</summary>
    static PhotinoWindow.NetCustomSchemeDelegate Guard(PhotinoBlazorApp app, PhotinoWindow.NetCustomSchemeDelegate handler)
    {
        var logger = app.Services.GetRequiredService<ILogger<PhotinoBlazorApp>>();

        // The wrapper keeps the out parameter, so contentType must be assigned on both paths
        // before returning.
        return (object sender, string scheme, string url, out string contentType) =>
        {
            try
            {
                return handler(sender, scheme, url, out contentType);
            }
            catch (Exception exception)
            {
                LogServingFailed(logger, url, exception);
                // A failure is answered with an empty octet-stream body, which the UI sees the
                // same way as a cache miss.
                contentType = "application/octet-stream";
                return new MemoryStream();
            }
        };
    }

    static PhotinoWindow.NetCustomSchemeDelegate CreateMediaSchemeHandler(PhotinoBlazorApp app, bool preview)
    {
        return (object _, string _, string url, out string contentType) =>
        {
            // Set before any early return because the out parameter must be assigned on every
            // path; the recording branch overrides it.
            contentType = "image/jpeg";

            var hash = ExtractThumbnailHash(url);

            if (hash is null)
            {
                return new MemoryStream();
            }

            // A preview URL carrying the recording parameter asks for the recording itself
            // rather than the cached image.
            if (preview && AsksForRecording(url))
            {
                // The recording is looked up synchronously on the request thread, because the
                // scheme delegate returns a stream rather than a task.
                var recording = TryOpenRecording(app, hash, out var recordingType);

                if (recording is not null)
                {
                    contentType = recordingType;

                    return recording;
                }

                // A recording request never falls back to the cached image; no recording means an
                // empty body.
                return new MemoryStream();
            }

            using var scope = app.Services.CreateScope();
            var services = scope.ServiceProvider;
            var thumbnails = services.GetRequiredService<IThumbnailService>();
            var cached = preview
                ? thumbnails.TryGetCachedPreviewPath(hash)
                : thumbnails.TryGetCachedPath(hash);

            if (cached is null)
            {
                // A miss answers empty at once; the cache is filled in the background.
                QueueCacheFill(app, hash, preview);

                return new MemoryStream();
            }

            // The stream is handed to the caller, which owns and disposes it; the scope above ends
            // without touching it.
            return File.OpenRead(cached);
        };
    }

    /// <summary>
    /// Opens the recording behind the asset with this hash; null when there is none or it
    /// cannot be opened.
    /// </summary>
    static FileStream? TryOpenRecording(PhotinoBlazorApp app, string hash, out string contentType)
    {
        // Assigned up front so the out parameter holds a value even when null is returned.
        contentType = "image/jpeg";

        try
        {
            using var scope = app.Services.CreateScope();
            var services = scope.ServiceProvider;
            var asset = services.GetRequiredService<IAssetHashRepository>().GetByAnyContentHashAsync(hash).GetAwaiter().GetResult();
            var settings = services.GetRequiredService<ISettingsRepository>();
            var recording = MediaDelivery.FindRecordingAsync(asset, settings).GetAwaiter().GetResult();

            if (recording is null)
            {
                return null;
            }

            contentType = recording.ContentType;

            return File.OpenRead(recording.Path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Fills the cache behind an answered miss, off the request. Renders first and only
    /// reaches the server when nothing was rendered, and throttles so a long grid does not
    /// start every render at once.
    /// </summary>
    static void QueueCacheFill(PhotinoBlazorApp app, string hash, bool preview)
    {
        // The prefix keeps a thumbnail fill and a preview fill for the same hash from blocking
        // each other, for example "tabc" and "pabc".
        var key = $"{(preview ? 'p' : 't')}{hash}";

        // TryAdd fails when a fill for this key is already running, so the duplicate request
        // returns without queuing anything.
        if (!InFlightCacheFills.TryAdd(key, 0))
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await MediaDelivery.ThrottleAsync(async () =>
                {
                    using var scope = app.Services.CreateScope();
                    var services = scope.ServiceProvider;
                    var asset = await services.GetRequiredService<IAssetHashRepository>().GetByAnyContentHashAsync(hash);

                    if (asset is null)
                    {
                        return null;
                    }

                    var thumbnails = services.GetRequiredService<IThumbnailService>();
                    var rendered = preview
                        ? await thumbnails.GetOrCreatePreviewAsync(asset, hash)
                        : await thumbnails.GetOrCreateAsync(asset, hash);

                    if (rendered is null)
                    {
                        // The server result is not returned; the fetcher writes straight into the
                        // cache, so the next request finds the file.
                        await services.GetRequiredService<ServerMediaFetcher>().FetchAsync(hash, preview);
                    }

                    return rendered;
                }, CancellationToken.None);
            }
            catch (Exception exception)
            {
                // Nobody awaits this task, so a failure is only logged.
                LogCacheFillFailed(app.Services.GetRequiredService<ILogger<PhotinoBlazorApp>>(), hash, exception);
            }
            finally
            {
                // Removed in finally so a failed fill does not block a later retry for the same
                // hash.
                InFlightCacheFills.TryRemove(key, out _);
            }
        });
    }

    /// <summary>
    /// Proxy scheme resolves <c>proxy://localhost/{hash}/{artifact}</c> to the artifact file
    /// already written. A missing artifact answers with an empty body: callers treat it as
    /// "not ready yet" and retry.
    /// </summary>
    static PhotinoWindow.NetCustomSchemeDelegate CreateProxySchemeHandler(PhotinoBlazorApp app)
        => (object _, string _, string url, out string contentType) =>
        {
            contentType = "application/octet-stream";

            var request = ExtractProxyRequest(url);

            // A null hash means the URL was malformed or named an unknown artifact; the default
            // Artifact is never used then.
            if (request.Hash is not { } hash)
            {
                return new MemoryStream();
            }

            contentType = ProxyCache.ContentType(request.Artifact);

            using var scope = app.Services.CreateScope();
            var path = scope.ServiceProvider.GetRequiredService<IVideoProxyService>().TryGetArtifactPath(hash, request.Artifact);

            return path is not null ? File.OpenRead(path) : new MemoryStream();
        };

    /// <summary>
    /// True when the preview this URL names should answer with the recording itself.
    /// </summary>
    internal static bool AsksForRecording(string url)
    {
        var separator = url.IndexOf('?');

        // Matches a bare "audio" key only, compared ordinally, so "audio=1" or "Audio" does not
        // count.
        return separator >= 0 && url[(separator + 1)..].Split('&').Contains("audio", StringComparer.Ordinal);
    }

    internal static ProxyRequest ExtractProxyRequest(string url)
    {
        // proxy://localhost/{hash}/{artifact}; a query string is ignored.
        var path = url;

        if (path.IndexOf('?') is { } queryIndex and >= 0)
        {
            path = path[..queryIndex];
        }

        var segments = path.TrimEnd('/').Split('/', StringSplitOptions.RemoveEmptyEntries);

        if (segments.Length < 2
            || !Enum.TryParse<ProxyArtifact>(segments[^1], ignoreCase: true, out var artifact)
            || !Enum.IsDefined(artifact)
            || !ThumbnailCache.IsValidHash(segments[^2]))
        {
            return new(null, default);
        }

        return new(segments[^2], artifact);
    }

    /// <summary>Pulls the content hash from the last segment of the URL's path; null when the URL names no well-formed hash.</summary>
    internal static string? ExtractThumbnailHash(string url)
    {
        var path = url;

        // The query string is not part of the hash.
        if (path.IndexOf('?') is { } queryIndex and >= 0)
        {
            path = path[..queryIndex];
        }

        // Only the last path segment names the hash.
        path = path.TrimEnd('/');
        // With no slash, LastIndexOf gives -1 and the whole string is kept.
        path = path[(path.LastIndexOf('/') + 1)..];

        // The same check used before building cache paths, so only a well-formed hash reaches the
        // file system.
        return ThumbnailCache.IsValidHash(path) ? path : null;
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Serving {Url} failed; answering with an empty body.")]
    static partial void LogServingFailed(ILogger logger, string url, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Background cache fill for {Hash} failed.")]
    static partial void LogCacheFillFailed(ILogger logger, string hash, Exception exception);
}

internal sealed record ProxyRequest(string? Hash, ProxyArtifact Artifact);

using ZalviRel.Core.Catalog;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Storage.ResolveProject;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Work;
using Microsoft.Extensions.DependencyInjection;

namespace ZalviRel.Editors.Resolve.Proxies;

public sealed partial class ResolveProxies
{
    /// <summary>
    /// Builds the proxies one shoot still lacks from the originals on this device, each beside the
    /// shoot in its Proxies folder, and hands the shoot on once every clip has its proxy.
    /// </summary>
    private async Task BuildAsync(Guid shootingId, CancellationToken cancellationToken)
    {
        using var scope = _scopes.CreateScope();
        var services = scope.ServiceProvider;
        var shooting = await services.GetRequiredService<IShootingRepository>().GetByIdAsync(shootingId, cancellationToken);
        if (shooting is not { Kind: ShootingKind.Video })
            return;

        var settings = services.GetRequiredService<ISettingsRepository>();
        var assets = await services.GetRequiredService<IAssetRepository>().QueryAsync(new AssetQuery { ShootingId = shootingId }, cancellationToken);
        var library = LibraryRoots.Of(await settings.GetLibraryRootsAsync(cancellationToken), assets.Select(asset => asset.RelativePath));
        var folder = LibraryPathBuilder.ShootingRelativeFolder(assets, shooting);
        var home = Path.GetFullPath(Path.Combine(library, folder.Replace('/', Path.DirectorySeparatorChar)));

        // Only originals that lie here can be encoded; a clip outside the shoot's folder has no proxy place.
        List<ProxyJob> jobs = [.. assets.OfType<Video>()
            .Where(video => video is { RelativePath: not null, TrashedAt: null })
            .Select(video => (Source: Path.GetFullPath(Path.Combine(library, video.RelativePath!)), Clip: ResolveProxyFile.ClipPathInShoot(folder, video.RelativePath!)))
            .Where(clip => clip.Clip is not null && File.Exists(clip.Source))
            .Select(clip => new ProxyJob(clip.Source, ResolveProxyFile.PathOf(home, clip.Clip!)))
            .Where(job => !File.Exists(job.Proxy))];

        var encoder = services.GetRequiredService<IResolveProxyEncoder>();
        var activity = services.GetService<IBackgroundActivity>();
        var job = jobs.Count > 0 ? activity?.Start(BackgroundJobKind.ResolveProxies, shooting.Title) : null;
        var built = 0;
        var failed = 0;
        try
        {
            foreach (var proxy in jobs)
            {
                if (job is { } running)
                    activity!.Report(running, built + failed, jobs.Count, Path.GetFileName(proxy.Source));
                if (await encoder.EncodeAsync(proxy.Source, proxy.Proxy, cancellationToken))
                {
                    built++;
                }
                else
                {
                    failed++;
                    LogProxyFailed(_logger, proxy.Source);
                }
            }
        }
        finally
        {
            if (job is { } finished)
                activity!.Finish(finished, failed > 0 ? IncompleteErrorCode : null);
        }

        LogBuilt(_logger, shootingId, built, failed);
        // A shoot with a clip still lacking its proxy stays out of Resolve until it is queued again.
        if (failed == 0)
            await AnnounceAsync(services, settings, shootingId, cancellationToken);
    }
}

using ZalviRel.Core.Ingest;
using ZalviRel.Core.Media.Publishing;
using ZalviRel.Core.Work;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories.Hosts;
using ZalviRel.Interfaces.Work;
using Microsoft.Extensions.Logging;

namespace ZalviRel.CatalogClient.Services;

/// <summary>
/// Runs <see cref="HostWorkKind.MediaCache"/>: warms the rendition cache and ships
/// the shooting's media off the machine that produced it.
/// </summary>
/// <remarks>
/// On completion it stamps the shooting's media as published; a run in which any
/// asset failed does not take the stamp. Assets the server already has are skipped,
/// so a machine opening shootings other hosts ingested stamps them without
/// re-reading or re-uploading a single byte.
/// </remarks>
public sealed partial class MediaCacheWorkHandler : IHostWorkHandler
{
   ILogger<MediaCacheWorkHandler> _logger;
   IMediaCachePublisher _publisher;
   IHostWorkRepository _work;

   public MediaCacheWorkHandler(IMediaCachePublisher publisher, IHostWorkRepository work,
    ILogger<MediaCacheWorkHandler> logger)
   {
      _publisher = publisher;
      _work = work;
      _logger = logger;
   }

   /// <inheritdoc />
   public HostWorkKind Kind => HostWorkKind.MediaCache;

   /// <inheritdoc />
   public async Task<bool> RunAsync(Guid shootingId,
      IProgress<HostWorkProgress> progress = null,
      CancellationToken cancellationToken = default)
   {
      MediaPublishResult result = await _publisher.PublishShootingAsync(shootingId,
         progress is null ? null : new DelegateProgress<MediaPublishProgress>((MediaPublishProgress report) =>
         {
            progress.Report(new(report.Done, report.Total));
         }), cancellationToken);

      // One failed asset is enough to withhold the stamp, while unsupported ones are only logged
      // and the stamp is still set.
      if (result.Failed > 0)
      {
         // A shooting missing renditions must not take the stamp. Leave the item
         // unfinished and let a later enqueue retry.
         return false;
      }

      if (result.Unsupported > 0)
      {
         LogUnsupported(result.Unsupported, shootingId);
      }

      // Reached when the publisher returns without failures, including a shooting with nothing to
      // publish, which is stamped at once.
      await _work.SetMediaPublishedAsync(shootingId, DateTime.UtcNow, cancellationToken);

      return true;
   }

   [LoggerMessage(Level = LogLevel.Warning,
      Message = "{Count} assets of shooting {ShootingId} have no rendition any decoder here can make; the shooting is stamped without them.")]
   partial void LogUnsupported(int count, Guid shootingId);
}

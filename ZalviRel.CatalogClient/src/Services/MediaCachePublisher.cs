/*
 * Uploads the thumbnail and preview renditions of a shooting's assets to the catalog server,
 * sending only hashes the server reports it lacks. PublishShootingAsync loads the shooting's
 * non-discarded, non-audio assets and asks media/known once for all their hashes. It then renders
 * or reads each missing rendition through the thumbnail service and posts it through UploadAsync.
 * Each outstanding asset is counted once as published, unsupported or failed, and assets with
 * nothing missing count as skipped. UploadRenditionAsync pushes a single hash from the cache
 * alone, without rendering.
 */
using System.Net.Http.Headers;
using ZalviRel.CatalogClient.Http;
using ZalviRel.Core.Media.Publishing;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories.Assets;
using Microsoft.Extensions.Logging;

namespace ZalviRel.CatalogClient.Services;

/// <summary>
/// Publishes a shooting's cached renditions to the catalog server.
/// </summary>
public sealed partial class MediaCachePublisher : IMediaCachePublisher
{
   ILogger<MediaCachePublisher> _logger;
   CatalogHttpClient _client;
   IAssetRepository _assets;
   IThumbnailService _thumbnails;

   public MediaCachePublisher(CatalogHttpClient client, IAssetRepository assets,
    IThumbnailService thumbnails, ILogger<MediaCachePublisher> logger)
   {
      _client = client;
      _assets = assets;
      _thumbnails = thumbnails;
      _logger = logger;
   }

   /// <inheritdoc />
   public async Task<MediaPublishResult> PublishShootingAsync(Guid shootingId,
      IProgress<MediaPublishProgress> progress = null,
      CancellationToken cancellationToken = default)
   {
      // Every active asset of the shooting; audio has no rendition.
      IReadOnlyList<Asset> assets = await _assets.QueryAsync(new()
      {
         ShootingId = shootingId,
         ExcludeDiscarded = true,
      }, cancellationToken);

      // Audio is dropped after the query, so it never reaches the known-hash request or any of the
      // counts.
      List<Asset> shootingAssets = [.. assets.Where((Asset asset) => asset is not Audio)];

      if (shootingAssets.Count == 0)
      {
         // With no assets, the progress still gets a final 0 of 0 report and every count is zero,
         // without any call to the media endpoints.
         progress?.Report(new(0, 0, null));
         return new(0, 0, 0, 0);
      }

      // One request for every hash of every asset, including the edited file's
      // and the look's, which live on the asset itself. Asking per shooting
      // answers them all at once.
      IEnumerable<string> hashes = shootingAssets.SelectMany(PublishableHashes).Distinct(StringComparer.Ordinal);
      // The ordinal Distinct keeps a hash shared by several assets to one entry in the request
      // body.
      HashSet<string> known = await _client.PostAsync<string[], HashSet<string>>("media/known",
         [.. hashes], cancellationToken);

      // Only the hashes the server does not have.
      List<(Asset asset, List<string> missing)> outstanding = [.. shootingAssets
         .Select((asset) => (asset, missing : PublishableHashes(asset).Where((hash) => !known.Contains(hash)).ToList()))
         .Where((entry) => entry.missing.Count > 0)];

      // Skipped counts assets whose hashes the server already has; for example, 10 assets with 3
      // outstanding start at skipped 7.
      int published = 0, skipped = shootingAssets.Count - outstanding.Count, unsupported = 0, failed = 0;
      int done = 0;

      foreach ((Asset asset, List<string> missing) in outstanding)
      {
         cancellationToken.ThrowIfCancellationRequested();
         // The report comes before each asset is worked on, so Done is the number of assets
         // already finished and the name is the one now in progress.
         progress?.Report(new(done, outstanding.Count, asset.FileName + asset.FileExtension));

         try
         {
            int uploaded = 0, undecodable = 0;

            foreach (string hash in missing)
            {
               // A look's renditions are only taken from the cache; every other
               // hash is rendered when missing. Thumbnail and preview are both
               // uploaded, and each is checked on its own.
               bool isLook = hash == asset.LookContentHash;

               string thumbnail = isLook
                  ? _thumbnails.TryGetCachedPath(hash)
                  : await _thumbnails.GetOrCreateAsync(asset, hash, cancellationToken);
               string preview = isLook
                  ? _thumbnails.TryGetCachedPreviewPath(hash)
                  : await _thumbnails.GetOrCreatePreviewAsync(asset, hash, cancellationToken);

               // If either rendition is missing, neither is uploaded, so this loop never sends a
               // thumbnail without its preview.
               if (thumbnail is null || preview is null)
               {
                  // Look hashes, hashes the service calls unsupported, and any hash of a video
                  // count as undecodable; every other miss is logged and leads to the asset
                  // counting as failed.
                  if (isLook || _thumbnails.IsUnsupported(hash) || asset is Video)
                  {
                     undecodable++;
                  }
                  else
                  {
                     LogRenditionMissing(asset.FileName, asset.FileExtension, hash);
                  }

                  continue;
               }

               await UploadAsync(hash, thumbnail, false, cancellationToken);
               await UploadAsync(hash, preview, true, cancellationToken);
               uploaded++;
            }

            // Example: with 3 missing hashes, 3 uploaded is published; 2 uploaded plus 1
            // undecodable is unsupported; 2 uploaded plus 1 logged miss is failed.
            if (uploaded == missing.Count)
            {
               published++;
            }
            else if (uploaded + undecodable == missing.Count)
            {
               // Everything this machine could make was made; the rest is a
               // property of the media, not of the run.
               unsupported++;
            }
            else
            {
               failed++;
            }
         }
         catch (Exception exception) when (exception is not OperationCanceledException
            || !cancellationToken.IsCancellationRequested)
         {
            // Cancellation requested on this token leaves the method; any other exception,
            // including a cancellation not tied to this token, fails only this asset and the loop
            // moves on.
            LogPublishFailed(asset.FileName, exception);
            failed++;
         }

         done++;
      }

      // The closing report carries no file name.
      progress?.Report(new(done, outstanding.Count, null));

      return new(published, skipped, unsupported, failed);
   }

   /// <inheritdoc />
   public async Task UploadRenditionAsync(string contentHash,
      CancellationToken cancellationToken = default)
   {
      // Nothing is rendered here: both renditions must already be cached, or the call throws
      // before anything is uploaded.
      string thumbnail = _thumbnails.TryGetCachedPath(contentHash)
         ?? throw new InvalidOperationException($"No cached thumbnail for {contentHash}.");
      string preview = _thumbnails.TryGetCachedPreviewPath(contentHash)
         ?? throw new InvalidOperationException($"No cached preview for {contentHash}.");

      await UploadAsync(contentHash, thumbnail, false, cancellationToken);
      await UploadAsync(contentHash, preview, true, cancellationToken);
   }

   /// <summary>
   /// The same hash is posted twice, told apart only by the preview query value, and the body is
   /// always labelled image/jpeg.
   /// </summary>
   async Task UploadAsync(string contentHash, string path, bool preview,
      CancellationToken cancellationToken)
   {
      FileStream file = File.OpenRead(path);

      await using (file)
      {
         using StreamContent content = new(file);
         content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");

         await _client.SendContentAsync(HttpMethod.Post,
            $"media/{contentHash}?preview={(preview ? "true" : "false")}", content, cancellationToken);
      }
   }

   static IEnumerable<string> PublishableHashes(Asset asset)
   {
      // Null hashes are dropped and duplicates merged, so an unedited asset with no look yields
      // only its content hash and can have at most one missing hash.
      return new[]{ asset.ContentHash, asset.EditedContentHash, asset.LookContentHash }
         .OfType<string>()
         .Distinct(StringComparer.Ordinal);
   }

   [LoggerMessage(Level = LogLevel.Warning,
      Message = "No rendition for {File}{Extension} under hash {Hash}; the file is missing or unreadable.")]
   partial void LogRenditionMissing(string file, string extension, string hash);

   [LoggerMessage(Level = LogLevel.Warning, Message = "Could not publish the renditions of {File}.")]
   partial void LogPublishFailed(string file, Exception exception);
}

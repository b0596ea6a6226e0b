using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static ZalviRel.Core.Catalog.CatalogRequests;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories.Assets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Editors.Lightroom.Looks;

/// <summary>
/// Turns the pictures <b>Lightroom</b> rendered of the edit's cut — reached through <c>lrdata:</c>, which is gone
/// again once the call inside it has returned — into named renditions and the assets' marks.
/// </summary>
/// <param name="hasher">Computes the hash every picture is filed under.</param>
/// <param name="scopes">Reaches the thumbnail maker, the publisher and the repository.</param>
/// <param name="logger">Logs a failure to keep, by picture.</param>
public sealed partial class LightroomLookIntake(
    IContentHasher hasher, IServiceScopeFactory scopes, ILogger<LightroomLookIntake> logger)
{
    /// <summary>Names every picture of a cut, publishing it first, and answers the assets whose look is now kept.</summary>
    /// <remarks>
    /// A picture of which either thumbnail could not be made is not kept; the plugin sends it again — the answer is
    /// what decides whether the mark stops demanding one at the next edit's start.
    /// </remarks>
    public async Task<IReadOnlyList<Guid>> AcceptAsync(IReadOnlyList<LightroomLookFile> files, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(files);

        using IServiceScope scope = scopes.CreateScope();
        var thumbnails = scope.ServiceProvider.GetRequiredService<IThumbnailService>();
        var publisher = scope.ServiceProvider.GetRequiredService<IMediaCachePublisher>();

        var looks = new List<AssetLook>();
        foreach (LightroomLookFile file in files)
        {
            try
            {
                string hash = await hasher.ComputeHashAsync(file.Path, cancellationToken: cancellationToken);
                // The hash is computed before any thumbnail so both thumbnails and the published
                // rendition are filed under the same content hash. The && short-circuits: if the
                // preview fails, the full thumbnail is never attempted.
                bool readable = await thumbnails.GeneratePreviewAsync(file.Path, AssetMediaType.Photo, hash, cancellationToken) is not null
                    && await thumbnails.GenerateAsync(file.Path, AssetMediaType.Photo, hash, cancellationToken) is not null;

                if (!readable)
                {
                    LogUnreadable(logger, file.AssetId);
                    // Skipped pictures stay out of the answer, which is what makes the plugin
                    // resend them.
                    continue;
                }

                // Publishing comes before the look is recorded, so a failed upload keeps the asset
                // out of the answer and the plugin sends it again.
                await publisher.UploadRenditionAsync(hash, cancellationToken);

                looks.Add(new AssetLook(file.AssetId, hash));
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                LogNotAccepted(logger, file.AssetId, exception);
            }
        }

        // Marks are written once for the whole batch, after every picture is handled, so a failing
        // picture never leaves a partial write; an empty list still reaches SetLooksAsync.
        var assetMarks = scope.ServiceProvider.GetRequiredService<IAssetMarkRepository>();
        await assetMarks.SetLooksAsync(looks, cancellationToken);

        var accepted = new List<Guid>();
        accepted.AddRange(looks.Select(look => look.AssetId));

        return accepted.AsReadOnly();
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "The Lightroom look of asset {AssetId} was not accepted; the plugin sends it again.")]
    private static partial void LogNotAccepted(ILogger logger, Guid assetId, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The Lightroom look of asset {AssetId} is no readable picture.")]
    private static partial void LogUnreadable(ILogger logger, Guid assetId);
}

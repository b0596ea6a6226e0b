/*
 * Reads asset derivations from the catalog server by source or by derived asset id, and posts new
 * ones. Adding clears the two linked assets on the passed object before sending. The optional
 * notifier is told that the assets area changed only after the POST completes without throwing.
 */
using ZalviRel.CatalogClient.Http;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;

namespace ZalviRel.CatalogClient.Repositories;

/// <summary>
/// <see cref="IAssetDerivationRepository"/> against the catalog server.
/// </summary>
public sealed class ApiAssetDerivationRepository : IAssetDerivationRepository
{
   CatalogHttpClient _client;
   ICatalogNotifier _notifier;

   /// <summary>
   /// The notifier may be left out, in which case AddAsync sends the derivation without notifying
   /// anyone.
   /// </summary>
   public ApiAssetDerivationRepository(CatalogHttpClient client, ICatalogNotifier notifier = null)
   {
      _client = client;
      _notifier = notifier;
   }

   /// <inheritdoc />
   public async Task<IReadOnlyList<AssetDerivation>> GetBySourceAsync(Guid sourceAssetId,
      CancellationToken cancellationToken = default)
   {
      return await _client.GetAsync<List<AssetDerivation>>($"derivations/by-source/{sourceAssetId}",
         cancellationToken);
   }

   /// <inheritdoc />
   public async Task<AssetDerivation> GetByDerivedAsync(Guid derivedAssetId,
      CancellationToken cancellationToken = default)
   {
      return await _client.GetOrNullAsync<AssetDerivation>($"derivations/by-derived/{derivedAssetId}",
         cancellationToken);
   }

   /// <inheritdoc />
   public async Task AddAsync(AssetDerivation derivation, CancellationToken cancellationToken = default)
   {
      ArgumentNullException.ThrowIfNull(derivation);

      // Only the derivation itself is sent; the linked assets are not.
      derivation.SourceAsset = null;
      derivation.DerivedAsset = null;

      // The links were cleared on the caller's own instance, so after this returns its SourceAsset
      // and DerivedAsset stay null.
      await _client.SendAsync(HttpMethod.Post, "derivations", derivation, cancellationToken);

      _notifier?.Notify(CatalogArea.Assets);
   }
}

/*
 * Declares asynchronous storage for asset derivation records: adding one, listing those for a
 * source asset, and fetching a single one by derived asset.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZalviRel.Core.Models.Assets;

namespace ZalviRel.Interfaces.Repositories
{
    public interface IAssetDerivationRepository
    {
        Task AddAsync(AssetDerivation derivation, CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns a read-only list, so one source asset can map to several derivations.
        /// </summary>
        Task<IReadOnlyList<AssetDerivation>> GetBySourceAsync(Guid sourceAssetId, CancellationToken cancellationToken = default);
        Task<AssetDerivation> GetByDerivedAsync(Guid derivedAssetId, CancellationToken cancellationToken = default);
    }
}

using ZalviRel.Core.Catalog;
using ZalviRel.Core.Models.Assets;

namespace ZalviRel.Interfaces.Repositories.Assets;

/// <summary>
/// The core contracts: an asset's catalog row and how it is queried, read back and inserted.
/// Every other member concerns a part of it, so
/// each is named after its part.
/// </summary>
public interface IAssetRepository
{
    /// <summary>
    /// One page of the filtered, ordered listing, through the catalog's own database.
    /// <para/>
    /// Every query is bounded: the repository asks for one page more than it returns, so a full page
    /// says whether another one exists without a second count.
    /// </summary>
    Task<IReadOnlyList<Asset>> QueryAsync(AssetQuery query, CancellationToken cancellationToken = default);

    /// <summary>Every distinct value the catalog holds, for the filter's dropdowns.</summary>
    Task<FacetValues> GetFacetValuesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// How many rows match, in the catalog's own database.
    /// <para/>
    /// Over the same filter as <see cref="QueryAsync"/>, without the probe row.
    /// </summary>
    Task<int> CountAsync(AssetQuery query, CancellationToken cancellationToken = default);

    /// <summary>Every tag name in the catalog.</summary>
    Task<IReadOnlyList<string>> GetTagNamesAsync(CancellationToken cancellationToken = default);

    /// <summary>The asset with the given id, or <c>null</c>.</summary>
    Task<Asset?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// The accepted assets with the given ids, over <b>both</b> catalogs — an asset is where
    /// its bytes live, not which catalog it was typed into.
    /// </summary>
    Task<IReadOnlyList<Asset>> GetByIdsAsync(IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default);

    /// <summary>Adds an asset to the catalog.</summary>
    Task AddAsync(Asset asset, CancellationToken cancellationToken = default);
}

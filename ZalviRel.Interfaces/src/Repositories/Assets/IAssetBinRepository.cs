using static ZalviRel.Core.Catalog.CatalogResults;
using ZalviRel.Core.Models.Assets;

namespace ZalviRel.Interfaces.Repositories.Assets;

/// <summary>
/// Asset lifecycle — soft-deletion, retained-purge and the cross-device reveal of purged assets.
/// </summary>
public interface IAssetBinRepository
{
    /// <summary>Soft-deletes the given assets (soft-deleted = not retained). Idempotent.</summary>
    Task<IReadOnlyList<Asset>> TrashAsync(IReadOnlyCollection<Guid> assetIds, CancellationToken cancellationToken = default);

    /// <summary>Clears soft-deletion on the given assets. Idempotent.</summary>
    Task UntrashAsync(IReadOnlyCollection<Guid> assetIds, CancellationToken cancellationToken = default);

    /// <summary>Assets that have been soft-deleted (archived), newest-deleted first, for the recovery view.</summary>
    Task<IReadOnlyList<Asset>> GetTrashedAsync(CancellationToken cancellationToken = default);

    /// <summary>A single trashed asset by id, or <c>null</c>. Unlike <see cref="IAssetRepository.GetByIdAsync"/> this sees trashed rows.</summary>
    Task<Asset?> GetTrashedByIdAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Hard-deletes the catalog row of each given asset and returns the purged rows, whose
    /// <c>content_hash</c> is the tombstone. Only soft-deleted, non-retained rows are purged.
    /// </summary>
    Task<IReadOnlyList<Asset>> PurgeAsync(IReadOnlyCollection<Guid> assetIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Per content in the shared catalog: how many purged rows carry each hash, and whether a live one does.
    /// </summary>
    Task<IReadOnlyList<ReturningContent>> GetReturningAsync(
        IReadOnlyCollection<string> contentHashes, CancellationToken cancellationToken = default);

    /// <summary>Source paths of tombstones whose files have not been checked yet.</summary>
    Task<IReadOnlyList<string>> GetPendingTombstonesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Records the verification of the given paths against the Archive — <c>objectsRemoved</c> was
    /// missing, <c>revived</c> was still on the array — so each is asked once, not after every restart.
    /// </summary>
    Task CloseTombstonesAsync(
        IReadOnlyCollection<string> objectsRemoved,
        IReadOnlyCollection<string> revived,
        CancellationToken cancellationToken = default);
}

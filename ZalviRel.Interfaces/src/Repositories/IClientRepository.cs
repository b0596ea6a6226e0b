/*
 * Declares the storage contract for clients. It covers listing, counting, lookup, add and update,
 * an active flag, and a deletion lifecycle that can be reversed.
 */
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;

namespace ZalviRel.Interfaces.Repositories;

public interface IClientRepository
{
    Task<IReadOnlyList<Client>> GetAllAsync(CancellationToken cancellationToken = default);

    Task<int> CountAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns all reference counts as one ClientReferenceCounts value.
    /// </summary>
    Task<ClientReferenceCounts> GetReferenceCountsAsync(CancellationToken cancellationToken = default);

    Task<Client?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    Task AddAsync(Client client, CancellationToken cancellationToken = default);

    Task UpdateAsync(Client client, CancellationToken cancellationToken = default);

    Task SetActiveAsync(Guid id, bool active, CancellationToken cancellationToken = default);

    /// <summary>
    /// Works together with GetDeletedAsync and RestoreAsync, which list and bring back deleted
    /// clients. Only PurgeAsync makes the removal final, so DeleteAsync alone can be undone.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Client>> GetDeletedAsync(CancellationToken cancellationToken = default);

    Task RestoreAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Removes a deleted client for good; returns the assets whose files go with it.</summary>
    Task<IReadOnlyList<Asset>> PurgeAsync(Guid id, CancellationToken cancellationToken = default);
}

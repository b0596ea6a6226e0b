/*
 * Declares the storage contract for projects: listing, counting, lookup by id, add and update, and
 * a deletion that can be listed, restored or made final.
 */
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;

namespace ZalviRel.Interfaces.Repositories;

public interface IProjectRepository
{
    Task<IReadOnlyList<Project>> GetAllAsync(CancellationToken cancellationToken = default);

    Task<int> CountAsync(CancellationToken cancellationToken = default);

    Task<Project?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    Task AddAsync(Project project, CancellationToken cancellationToken = default);

    Task UpdateAsync(Project project, CancellationToken cancellationToken = default);

    /// <summary>
    /// Can be undone through RestoreAsync. The deleted project shows up in GetDeletedAsync until
    /// PurgeAsync removes it.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Project>> GetDeletedAsync(CancellationToken cancellationToken = default);

    Task RestoreAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Removes a deleted project for good; returns the assets whose files go with it.</summary>
    Task<IReadOnlyList<Asset>> PurgeAsync(Guid id, CancellationToken cancellationToken = default);
}

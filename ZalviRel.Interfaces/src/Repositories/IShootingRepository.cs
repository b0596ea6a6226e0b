/*
 * Declares the storage contract for shootings. It covers listing and filtered queries, a
 * per-shooting editing lock held by an owner, backup timestamps, a deletion that can be restored
 * or purged, and summaries of backup state and copy places.
 */
using ZalviRel.Core.Enums;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;

namespace ZalviRel.Interfaces.Repositories;

public interface IShootingRepository
{
    Task<IReadOnlyList<Shooting>> GetAllAsync(CancellationToken cancellationToken = default);

    Task<int> CountAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The client, project and production date range filters all default to null.
    /// </summary>
    Task<IReadOnlyList<Shooting>> QueryAsync(
        Guid? clientId = null,
        Guid? projectId = null,
        DateTime? productionFrom = null,
        DateTime? productionTo = null,
        CancellationToken cancellationToken = default);

    Task<Shooting?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    Task AddAsync(Shooting shooting, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the title to use for the unsorted shooting it ensures.
    /// </summary>
    Task EnsureUnsortedAsync(string title, CancellationToken cancellationToken = default);

    Task UpdateAsync(Shooting shooting, CancellationToken cancellationToken = default);

    /// <summary>Takes the editing lock for <paramref name="owner"/>; false when another holds it
    /// and <paramref name="takeOver"/> is not set.</summary>
    Task<bool> TryAcquireEditingLockAsync(Guid shootingId, Guid owner, string ownerName, bool takeOver, Guid? hostId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the owner as well as the shooting, so a release is tied to the holder that
    /// TryAcquireEditingLockAsync recorded.
    /// </summary>
    Task ReleaseEditingLockAsync(Guid shootingId, Guid owner, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no shooting id. It acts on an owner and host together, so one call can cover every
    /// lock that pair holds.
    /// </summary>
    Task RenewEditingLocksAsync(Guid owner, Guid hostId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The caller supplies the backup time instead of the store choosing it.
    /// </summary>
    Task SetLightroomBackedUpAsync(Guid shootingId, DateTime backedUpAt, CancellationToken cancellationToken = default);

    Task SetResolveBackedUpAsync(Guid shootingId, DateTime backedUpAt, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<Shooting>> GetDeletedAsync(CancellationToken cancellationToken = default);

    Task RestoreAsync(Guid id, CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<Guid>> GetAllIdsAsync(CancellationToken cancellationToken = default);

    /// <summary>Removes a deleted shooting for good; returns the assets whose files go with it.</summary>
    Task<IReadOnlyList<Asset>> PurgeAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both filters are optional. The result is keyed by Guid and holds one backup state per entry.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, ShootingBackupState>> QueryBackupStatesAsync(Guid? shootingId = null, Guid? presentOnHostId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads the copy-place summaries for all shootings at once, as lists keyed by Guid.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, IReadOnlyList<CopyPlaceSummary>>> QueryCopyPlacesAsync(CancellationToken cancellationToken = default);
}

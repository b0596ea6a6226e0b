using ZalviRel.Core.Models.Shootings;

namespace ZalviRel.Interfaces.Repositories;

/// <summary>
/// Archive-media records — drives, tapes, NAS locations and other archive media,
/// optical disks too. A target is an archive medium under the no-deletion rule
/// — retiring one sets RetiredAt — and, when it has a
/// physical identity known at scan time, unique by
/// that identity with a registered copy reconciled in place.
/// </summary>
public interface IArchiveTargetRepository
{
    /// <summary>
    /// Includes retired targets, since a target is never deleted, only given a RetiredAt.
    /// </summary>
    Task<IReadOnlyList<ArchiveTarget>> GetAllAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Looks up one target by id.
    /// </summary>
    Task<ArchiveTarget> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Inserts a new target or updates one in place; a target with a known physical identity is
    /// matched by that identity, so rescanning it does not add a second row.
    /// </summary>
    Task UpsertAsync(ArchiveTarget target, CancellationToken cancellationToken = default);

    /// <summary>Completed archives on a target, oldest first, with their media.</summary>
    Task<IReadOnlyList<Shooting>> GetArchivedShootingsAsync(Guid targetId, CancellationToken cancellationToken = default);
}

using ZalviRel.Core.Enums;
using ZalviRel.Core.Models.Shootings;

namespace ZalviRel.Interfaces.Repositories;

public interface IShootingRepository
{
    Task<IReadOnlyList<Shooting>> GetAllAsync(CancellationToken cancellationToken = default);

    Task<int> CountAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Filters left null are not applied; productionFrom and productionTo bound the production
    /// date.
    /// </summary>
    Task<IReadOnlyList<Shooting>> QueryAsync(
        Guid? clientId = null,
        Guid? projectId = null,
        ShootingState? state = null,
        DateTime? productionFrom = null,
        DateTime? productionTo = null,
        CancellationToken cancellationToken = default);

    Task<Shooting?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    Task AddAsync(Shooting shooting, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the title to use for the general shootings it ensures.
    /// </summary>
    Task EnsureGeneralShootingsAsync(string generalTitle, CancellationToken cancellationToken = default);

    Task UpdateAsync(Shooting shooting, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}

using ZalviRel.Core.Models.Hosts;
using ZalviRel.Core.Models.Shootings;

namespace ZalviRel.Interfaces.Repositories.Hosts;

/// <summary>The host inventory as the cloud sees it: registration and presence.</summary>
public interface IHostInventoryRepository
{
    /// <summary>Upserts the host's registry row — its name, and its capability when declared — and stamps <c>last_seen_at</c> to now.</summary>
    /// <remarks>
    /// <c>null</c> capability leaves a stored value untouched.
    /// </remarks>
    Task TouchHostAsync(Guid hostId, string name, bool? canRender = null, CancellationToken cancellationToken = default);

    /// <summary>Upserts one presence row for the host with the given shooting open, stamping <c>updated_at</c>.</summary>
    Task SetPresenceAsync(Guid hostId, string hostName, Guid shootingId, CancellationToken cancellationToken = default);

    /// <summary>Removes the host's presence row for that shooting; an absent row is a no-op.</summary>
    Task RemovePresenceAsync(Guid hostId, Guid shootingId, CancellationToken cancellationToken = default);

    /// <summary>Current presence rows for the shooting; stale rows are excluded.</summary>
    Task<IReadOnlyList<ShootingPresence>> GetPresenceForShootingAsync(Guid shootingId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Every registered host, most recently seen first — each with the shooting it last reported viewing.
    /// </summary>
    /// <remarks>
    /// The query side of what <see cref="TouchHostAsync"/> and <see cref="SetPresenceAsync"/> store. Nothing
    /// expires here: expiry is the reader's decision.
    /// </remarks>
    Task<IReadOnlyList<HostInventoryEntry>> GetHostsAsync(CancellationToken cancellationToken = default);
}

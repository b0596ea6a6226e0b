using ZalviRel.Core.Models.Renders;
using ZalviRel.Core.Renders;

namespace ZalviRel.Interfaces.Repositories;

/// <summary>The queue of render jobs for a shooting.</summary>
public interface IRenderOrderRepository
{
    /// <summary>Queues a manual render, stamping its correlation id and creation time, and returns the row.</summary>
    Task<RenderOrder> AddAsync(RenderOrder order, CancellationToken cancellationToken = default);

    /// <summary>The render order with the given id, or <c>null</c>.</summary>
    Task<RenderOrder?> GetAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>The newest render orders for the shooting, at most <paramref name="take"/>.</summary>
    Task<IReadOnlyList<RenderOrder>> GetForShootingAsync(Guid shootingId, int take, CancellationToken cancellationToken = default);

    /// <summary>Claims the oldest queued, unclaimed order of the shooting for the host, or <c>null</c>.</summary>
    Task<RenderOrder?> GetNextAsync(Guid hostId, Guid shootingId, CancellationToken cancellationToken = default);

    /// <summary>Records a progress snapshot, enforcing the state machine; <c>false</c> when the id is unknown.</summary>
    Task<bool> UpdateAsync(Guid id, RenderOrderProgress progress, CancellationToken cancellationToken = default);

    /// <summary>Cancels the order — only while <c>Queued</c> or <c>InProgress</c>; <c>false</c> otherwise.</summary>
    Task<bool> CancelAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Terminal orders the requesting host has not yet been notified about, oldest first.</summary>
    Task<IReadOnlyList<RenderOrder>> GetUnnotifiedAsync(Guid requestedByHostId, CancellationToken cancellationToken = default);

    /// <summary>Marks the order as notified, delivered or not.</summary>
    Task MarkNotifiedAsync(Guid id, CancellationToken cancellationToken = default);
}

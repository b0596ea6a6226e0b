/*
 * Implements the render-order repository by mapping each call to a catalog route through
 * CatalogHttpClient, with nothing stored locally. Adds, and progress or cancel calls that the
 * server reports as changed, then tell the optional notifier that the render-order area changed,
 * once the awaited request has returned. Single-record reads come back null on 403 or 404, while
 * list reads and writes throw on any failure status.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Models.Renders;
using ZalviRel.Core.Renders;
using ZalviRel.CatalogClient.Http;
using ZalviRel.Interfaces.Repositories;

namespace ZalviRel.CatalogClient.Repositories.Renders;

/// <summary>
/// A host's renders, held by the catalog host rather than in its own database. A host has no database of its own, so every operation goes
/// through the catalog API.
/// </summary>
public sealed class ApiRenderOrderRepository : IRenderOrderRepository
{
    private CatalogHttpClient _catalog;
    /// <summary>
    /// The notifier may be null, and each notify call uses the null-conditional operator, so the
    /// repository works without one.
    /// </summary>
    private ICatalogNotifier? _notifier;

    public ApiRenderOrderRepository(CatalogHttpClient catalog, ICatalogNotifier? notifier = null)
    {
        _catalog = catalog;
        _notifier = notifier;
    }

    public async Task<RenderOrder> AddAsync(RenderOrder order, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(order);
        // PostAsync throws on a failure status or an empty body, so the notifier is reached only
        // once the server has accepted the order.
        var added = await _catalog.PostAsync<RenderOrder, RenderOrder>("render-orders", order, cancellationToken).ConfigureAwait(false);
        _notifier?.Notify(CatalogArea.RenderOrders);
        return added;
    }

    public Task<RenderOrder?> GetAsync(Guid id, CancellationToken cancellationToken = default) => _catalog.GetOrNullAsync<RenderOrder>($"render-orders/{id}", cancellationToken);

    public async Task<IReadOnlyList<RenderOrder>> GetForShootingAsync(Guid shootingId, int take, CancellationToken cancellationToken = default)
        => await _catalog.GetAsync<List<RenderOrder>>(new CatalogQuery("render-orders").Add("shootingId", shootingId).Add("take", take).ToString(), cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Null covers both a refused call (403) and a 404, so callers cannot tell those two apart
    /// here.
    /// </summary>
    public Task<RenderOrder?> GetNextAsync(Guid hostId, Guid shootingId, CancellationToken cancellationToken = default)
        => _catalog.GetOrNullAsync<RenderOrder>(new CatalogQuery("render-orders/next").Add("hostId", hostId).Add("shootingId", shootingId).ToString(), cancellationToken);

    public async Task<bool> UpdateAsync(Guid id, RenderOrderProgress progress, CancellationToken cancellationToken = default)
    {
        var change = await _catalog.PostAsync<RenderOrderProgress, RenderOrderChange>($"render-orders/{id}/progress", progress, cancellationToken).ConfigureAwait(false);
        // Listeners are notified only when the server reports Changed, so a progress post that
        // alters nothing does not wake them.
        if (change.Changed) _notifier?.Notify(CatalogArea.RenderOrders);
        return change.Changed;
    }

    public async Task<bool> CancelAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var change = await _catalog.SendAsync<RenderOrderChange>(HttpMethod.Post, $"render-orders/{id}/cancel", cancellationToken).ConfigureAwait(false);
        if (change.Changed) _notifier?.Notify(CatalogArea.RenderOrders);
        return change.Changed;
    }

    public async Task<IReadOnlyList<RenderOrder>> GetUnnotifiedAsync(Guid requestedByHostId, CancellationToken cancellationToken = default)
        => await _catalog.GetAsync<List<RenderOrder>>(new CatalogQuery("render-orders/unnotified").Add("hostId", requestedByHostId).ToString(), cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Marking an order as notified sends no body and raises no catalog notification.
    /// </summary>
    public Task MarkNotifiedAsync(Guid id, CancellationToken cancellationToken = default) => _catalog.SendAsync(HttpMethod.Post, $"render-orders/{id}/notified", cancellationToken);
}

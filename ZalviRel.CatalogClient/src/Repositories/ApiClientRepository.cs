/*
 * Turns each client repository operation into one catalog HTTP request. Reads return the
 * deserialized response directly. Each write awaits its request and then, if a notifier was
 * supplied, signals the affected catalog area, so a request that throws signals nothing. Add
 * copies the server-stamped fields back onto the caller's object, so that same instance can be
 * used for later updates and deletes. Delete, restore and purge signal both the clients and the
 * assets areas, while the other writes signal clients only.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ZalviRel.CatalogClient.Http;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Repositories;

namespace ZalviRel.CatalogClient.Repositories;

/// <summary>
/// <see cref="IClientRepository" /> over the catalog API. Add pushes the returned row back into the
/// entity, which is what gives the entity its stamped Id.
/// </summary>
public sealed class ApiClientRepository(CatalogHttpClient catalog, ICatalogNotifier? notifier = null) : IClientRepository
{
    /// <summary>
    /// The HTTP client is asked for a concrete List, which is then returned as the read-only list
    /// the interface requires.
    /// </summary>
    public async Task<IReadOnlyList<global::ZalviRel.Core.Models.Shootings.Client>> GetAllAsync(CancellationToken cancellationToken = default) =>
        await catalog.GetAsync<List<global::ZalviRel.Core.Models.Shootings.Client>>("clients", cancellationToken);

    public async Task<int> CountAsync(CancellationToken cancellationToken = default) =>
        await catalog.GetAsync<int>("clients/count", cancellationToken);

    public async Task<ClientReferenceCounts> GetReferenceCountsAsync(CancellationToken cancellationToken = default) =>
        await catalog.GetAsync<ClientReferenceCounts>("clients/reference-counts", cancellationToken);

    /// <summary>
    /// The result is nullable, so callers must check it before use.
    /// </summary>
    public async Task<global::ZalviRel.Core.Models.Shootings.Client?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) =>
        await catalog.GetOrNullAsync<global::ZalviRel.Core.Models.Shootings.Client>($"clients/{id}", cancellationToken);

    public async Task AddAsync(global::ZalviRel.Core.Models.Shootings.Client client, CancellationToken cancellationToken = default)
    {
        // The null check comes before any request, so a null client throws ArgumentNullException
        // without contacting the API or notifying.
        ArgumentNullException.ThrowIfNull(client);

        var created = await catalog.PostAsync<global::ZalviRel.Core.Models.Shootings.Client, global::ZalviRel.Core.Models.Shootings.Client>("clients", client, cancellationToken);
        // Only the Id, both timestamps and the concurrency token are taken from the response.
        // Every other field keeps the value the caller sent.
        client.Id = created.Id;
        client.Created = created.Created;
        client.LastModified = created.LastModified;
        client.ConcurrencyToken = created.ConcurrencyToken;

        // This runs only after the post and the copy-back have both finished without throwing.
        notifier?.Notify(CatalogArea.Clients);
    }

    public async Task UpdateAsync(global::ZalviRel.Core.Models.Shootings.Client client, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(client);

        // The route uses client.Id, so the entity must already carry the Id stamped by AddAsync.
        // The whole entity, including its concurrency token, is the request body.
        await catalog.SendAsync<global::ZalviRel.Core.Models.Shootings.Client>(HttpMethod.Put, $"clients/{client.Id}", client, cancellationToken);
        notifier?.Notify(CatalogArea.Clients);
    }

    public async Task SetActiveAsync(Guid id, bool active, CancellationToken cancellationToken = default)
    {
        // Only the bare boolean is sent as the body, so no other client fields change through this
        // call.
        await catalog.SendAsync<bool>(HttpMethod.Put, $"clients/{id}/active", active, cancellationToken);
        notifier?.Notify(CatalogArea.Clients);
    }

    /// <summary>
    /// Delete also signals the assets area, since a client's assets move to the deleted
    /// view with it.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await catalog.SendAsync(HttpMethod.Delete, $"clients/{id}", cancellationToken);
        notifier?.Notify(CatalogArea.Clients);
        notifier?.Notify(CatalogArea.Assets);
    }

    public async Task<IReadOnlyList<global::ZalviRel.Core.Models.Shootings.Client>> GetDeletedAsync(CancellationToken cancellationToken = default) =>
        await catalog.GetAsync<List<global::ZalviRel.Core.Models.Shootings.Client>>("clients/deleted", cancellationToken);

    public async Task RestoreAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await catalog.SendAsync(HttpMethod.Post, $"clients/{id}/restore", cancellationToken);
        notifier?.Notify(CatalogArea.Clients);
        notifier?.Notify(CatalogArea.Assets);
    }

    public async Task<IReadOnlyList<Asset>> PurgeAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // The response is a list of assets, which the caller receives after both areas have been
        // signalled.
        var purged = await catalog.SendAsync<IReadOnlyList<Asset>>(HttpMethod.Delete, $"clients/{id}/purge", cancellationToken);
        notifier?.Notify(CatalogArea.Clients);
        notifier?.Notify(CatalogArea.Assets);
        return purged;
    }
}

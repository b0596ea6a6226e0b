/*
 * Turns collection repository operations into catalog HTTP requests and signals the collections
 * area after each successful write. Slugs are escaped into the URL path, but a typed access code
 * is sent in a POST body and never placed in the URL. Saving a collection never carries its item
 * list. Membership is changed only through the item routes: adding by asset ids, removing by item
 * ids, and reordering by a complete ordered list of item ids. Four client-facing actions throw
 * NotSupportedException without sending a request. Setting an item's client selection does go
 * through the API.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ZalviRel.CatalogClient.Http;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Models.Collections;
using ZalviRel.Interfaces.Repositories;

namespace ZalviRel.CatalogClient.Repositories;

/// <summary>
/// <see cref="ICollectionRepository" /> over the catalog API. The client notes, selection submission
/// and open/download marks are contracted but not served.
/// </summary>
public sealed class ApiCollectionRepository(CatalogHttpClient client, ICatalogNotifier? notifier = null) : ICollectionRepository
{
    public async Task<IReadOnlyList<Collection>> GetAllAsync(CancellationToken cancellationToken = default) =>
        await client.GetAsync<List<Collection>>("collections", cancellationToken);

    /// <summary>
    /// EscapeDataString turns the slug into a single path segment, so "a b/c" is sent as
    /// "a%20b%2Fc" and cannot add extra path levels. A null slug throws ArgumentNullException
    /// before any request.
    /// </summary>
    public async Task<Collection?> GetBySlugAsync(string slug, CancellationToken cancellationToken = default) =>
        await client.GetOrNullAsync<Collection>($"collections/by-slug/{Uri.EscapeDataString(slug)}", cancellationToken);

    public async Task<Collection?> GetWithItemsAsync(Guid id, CancellationToken cancellationToken = default) =>
        await client.GetOrNullAsync<Collection>($"collections/{id}/items", cancellationToken);

    public async Task<Collection?> GetByShootingAsync(Guid shootingId, CancellationToken cancellationToken = default) =>
        await client.GetOrNullAsync<Collection>($"collections/by-shooting/{shootingId}", cancellationToken);

    public async Task<IReadOnlyList<CollectionItem>> GetPublishedItemsAsync(string slug, CancellationToken cancellationToken = default) =>
        await client.GetAsync<List<CollectionItem>>($"collections/by-slug/{Uri.EscapeDataString(slug)}/published-items", cancellationToken);

    public async Task<CollectionItem?> GetPublishedItemAsync(Guid itemId, CancellationToken cancellationToken = default) =>
        await client.GetOrNullAsync<CollectionItem>($"collections/published-items/{itemId}", cancellationToken);

    /// <summary>
    /// The code the user typed is the request body rather than part of the path, and the result may
    /// be null.
    /// </summary>
    public async Task<Collection?> GetByAccessCodeAsync(string typedCode, CancellationToken cancellationToken = default) =>
        await client.PostOrNullAsync<string, Collection>("collections/by-access-code", typedCode, cancellationToken);

    /// <summary>
    /// The concrete Dictionary from the HTTP client is returned as a read-only view.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, int>> GetPickedCountsAsync(CancellationToken cancellationToken = default) =>
        await client.GetAsync<Dictionary<Guid, int>>("collections/picked-counts", cancellationToken);

    public async Task AddAsync(Collection collection, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(collection);

        // This replaces the caller's Items with an empty list before the post, so the instance has
        // no items afterwards even if it had some. Add items with AddItemsAsync once this call has
        // stamped the Id.
        DropItems(collection);
        var created = await client.PostAsync<Collection, Collection>("collections", collection, cancellationToken);
        // Only the identity, timestamps and concurrency token are copied back from the response.
        // Items stay empty because of the earlier DropItems call.
        collection.Id = created.Id;
        collection.Created = created.Created;
        collection.LastModified = created.LastModified;
        collection.ConcurrencyToken = created.ConcurrencyToken;

        notifier?.Notify(CatalogArea.Collections);
    }

    public async Task UpdateAsync(Collection collection, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(collection);

        // The caller's Items list is cleared here too, so reload the collection with
        // GetWithItemsAsync if its items are needed after the update.
        DropItems(collection);
        await client.SendAsync<Collection>(HttpMethod.Put, $"collections/{collection.Id}", collection, cancellationToken);
        notifier?.Notify(CatalogArea.Collections);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await client.SendAsync(HttpMethod.Delete, $"collections/{id}", cancellationToken);
        notifier?.Notify(CatalogArea.Collections);
    }

    public async Task<IReadOnlyList<Collection>> GetDeletedAsync(CancellationToken cancellationToken = default) =>
        await client.GetAsync<List<Collection>>("collections/deleted", cancellationToken);

    public async Task RestoreAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await client.SendAsync(HttpMethod.Post, $"collections/{id}/restore", cancellationToken);
        notifier?.Notify(CatalogArea.Collections);
    }

    public async Task PurgeAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await client.SendAsync(HttpMethod.Delete, $"collections/{id}/purge", cancellationToken);
        notifier?.Notify(CatalogArea.Collections);
    }

    public async Task AddItemsAsync(Guid collectionId, IReadOnlyCollection<Guid> assetIds, CancellationToken cancellationToken = default)
    {
        // The body holds asset ids, not collection item ids, unlike RemoveItemsAsync and
        // ReorderItemsAsync, which take item ids.
        await client.SendAsync(HttpMethod.Post, $"collections/{collectionId}/items", assetIds, cancellationToken);
        notifier?.Notify(CatalogArea.Collections);
    }

    public async Task RemoveItemsAsync(Guid collectionId, IReadOnlyCollection<Guid> itemIds, CancellationToken cancellationToken = default)
    {
        // Removal is a POST to a separate "removed" route that carries the ids in its body, rather
        // than a DELETE.
        await client.SendAsync(HttpMethod.Post, $"collections/{collectionId}/items/removed", itemIds, cancellationToken);
        notifier?.Notify(CatalogArea.Collections);
    }

    public async Task ReorderItemsAsync(Guid collectionId, IReadOnlyList<Guid> itemIds, CancellationToken cancellationToken = default)
    {
        // The list's order is the order sent, so the caller passes every item id in its intended
        // sequence.
        await client.SendAsync(HttpMethod.Put, $"collections/{collectionId}/items/order", itemIds, cancellationToken);
        notifier?.Notify(CatalogArea.Collections);
    }

    /// <summary>
    /// This method is not async, so the exception is thrown as soon as it is called, before any
    /// Task exists, and no notification is sent. The next three members behave the same way.
    /// </summary>
    public Task SetClientNoteAsync(Guid itemId, string? note, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("SetClientNoteAsync is not available over the catalog API.");

    public Task SubmitClientSelectionAsync(Guid collectionId, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("SubmitClientSelectionAsync is not available over the catalog API.");

    public Task MarkOpenedByClientAsync(Guid collectionId, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("MarkOpenedByClientAsync is not available over the catalog API.");

    public Task MarkDownloadedByClientAsync(Guid collectionId, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("MarkDownloadedByClientAsync is not available over the catalog API.");

    public async Task SetClientSelectionAsync(Guid itemId, bool selected, CancellationToken cancellationToken = default)
    {
        // Unlike the client-note and submission actions, per-item selection goes to a real route,
        // with the bare boolean as the body.
        await client.SendAsync(HttpMethod.Put, $"collections/items/{itemId}/client-selection", selected, cancellationToken);
        notifier?.Notify(CatalogArea.Collections);
    }

    // Saving a collection sends it without items, so it never pushes an item list held from an
    // earlier load.
    private static void DropItems(Collection collection) => collection.Items = new List<CollectionItem>();
}

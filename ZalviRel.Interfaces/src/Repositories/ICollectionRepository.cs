using ZalviRel.Core.Models.Collections;

namespace ZalviRel.Interfaces.Repositories;

/// <summary>
/// Collections and their ordered pictures. A collection is a story or a private portfolio
/// assembled from pictures that already exist; assembling one never touches the pictures
/// themselves — not even flipping their PublicationState,
/// which lives in the cache catalogue.
/// </summary>
public interface ICollectionRepository
{
    /// <summary>
    /// Every collection in the catalogue.
    /// </summary>
    Task<IReadOnlyList<Collection>> GetAllAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Looks up a collection by its slug, the name its gallery route uses.
    /// </summary>
    Task<Collection> GetBySlugAsync(string slug, CancellationToken cancellationToken = default);

    /// <summary>With its items in display order.</summary>
    Task<Collection> GetWithItemsAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>The story generated when a shooting settles, or null when none exists yet.</summary>
    Task<Collection> GetByShootingAsync(Guid shootingId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Adds a new collection; its pictures are added later through AddItemsAsync.
    /// </summary>
    Task AddAsync(Collection collection, CancellationToken cancellationToken = default);
    /// <summary>
    /// Saves changes to the collection's own fields; item order and membership change only through
    /// the item methods below.
    /// </summary>
    Task UpdateAsync(Collection collection, CancellationToken cancellationToken = default);

    /// <summary>Destroys the collection's own file — the catalogue picture's business.</summary>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Every collection whose own file lives only in the archive folder — nothing here may answer its request, because the backup's own catalogue answers for it (the slug route's own fetch is the fallback when a collection has no block at all).</summary>
    Task<IReadOnlyList<Collection>> GetDeletedAsync(CancellationToken cancellationToken = default);

    /// <summary>Brings one archived collection's file back from the archive folder — the inverse of deleting a fetched copy.</summary>
    Task RestoreAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Destroys every trace of one archived collection for good, its file included (the closed-catalogue retention hard stop). Throws when the collection is not found.</summary>
    Task PurgeAsync(Guid id, CancellationToken cancellationToken = default);

    // --- items and ordering ---------------------------------------------

    /// <summary>Adds pictures at the end of the collection's order, in the given order, skipping any already there.</summary>
    Task AddItemsAsync(
        Guid collectionId, IReadOnlyCollection<Guid> assetIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the ids of collection items, not asset ids, so a picture that appears in several
    /// collections is removed only from this one. The pictures themselves are left untouched.
    /// </summary>
    Task RemoveItemsAsync(
        Guid collectionId, IReadOnlyCollection<Guid> itemIds, CancellationToken cancellationToken = default);

    /// <summary>Rewrites the collection's whole order; <paramref name="itemIds"/> must name exactly its current items.</summary>
    Task ReorderItemsAsync(
        Guid collectionId, IReadOnlyList<Guid> itemIds, CancellationToken cancellationToken = default);

    // --- client surface ----------------------------------------

    /// <summary>One gallery's published items, in the client's own order — the work of many, reading the cached block rather than re-decoding the collection's full JSON document per caller.</summary>
    Task<IReadOnlyList<CollectionItem>> GetPublishedItemsAsync(
        string slug, CancellationToken cancellationToken = default);

    /// <summary>One published item of one gallery, or null — the viewer's deep link.</summary>
    Task<CollectionItem> GetPublishedItemAsync(
        Guid itemId, CancellationToken cancellationToken = default);

    /// <summary>The collection whose access code the client typed, or null — never partially, and never for anything but a code this catalogue actually wrote.</summary>
    Task<Collection> GetByAccessCodeAsync(string typedCode, CancellationToken cancellationToken = default);

    /// <summary>One picture's selection flag — the client's and its administrator's bookkeeping, never the catalogue transaction's.</summary>
    Task SetClientSelectionAsync(Guid itemId, bool selected, CancellationToken cancellationToken = default);

    /// <summary>One picture's note, replacing whatever was there; an empty string clears it.</summary>
    Task SetClientNoteAsync(Guid itemId, string note, CancellationToken cancellationToken = default);

    /// <summary>Every gallery id this tool currently marks as selected (one query for the picture load, rather than one per picture).</summary>
    Task<IReadOnlyDictionary<Guid, int>> GetPickedCountsAsync(CancellationToken cancellationToken = default);

    /// <summary>Marks this gallery submitted and publishes the picks to zalviRel — a privacy table's own write, and the only event a message can be made out of.</summary>
    Task SubmitClientSelectionAsync(Guid collectionId, CancellationToken cancellationToken = default);

    /// <summary>Records that a person who reached the gallery by its copyable browser link — not a picture request's Referer — looked at it — a privacy table's own write, never the catalogue transaction's.</summary>
    Task MarkOpenedByClientAsync(Guid collectionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Records that the client downloaded the gallery. Like MarkOpenedByClientAsync, it belongs to
    /// the client's own bookkeeping rather than to the catalogue transaction.
    /// </summary>
    Task MarkDownloadedByClientAsync(Guid collectionId, CancellationToken cancellationToken = default);
}

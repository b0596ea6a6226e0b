using CA = ZalviRel.Core.Enums.CatalogArea;

namespace ZalviRel.Interfaces.Repositories;

/// <summary>
/// Today's one concrete catalogue notifier handles unscoped <see cref="CA" /> values; the result
/// envelope also proves missed-notification recovery. Forward-scroll keeps existing
/// windows current when an incoming event's receive cursor is behind. Authorization
/// scopes, remote push semantics and changes made outside API transactions remain unimplemented.
/// </summary>
public interface ICatalogNotifier
{
    /// <summary>Raised whenever a consumer of the named area has been superseded. At most one invocation per change; listeners are dispatched from a background loop, not the writing thread. A listener that throws is logged and removed — it never affects the writer or other listeners. Every consumer either refreshes wholesale ('the beginning' holds only a revision count and no per-row state, so there is no finer grain to preserve) or recomputes through a grain it keeps/already had — the two runs, and the argument check materialisation's timer reload closed.</summary>
    event Action<CA> Changed;

    /// <summary>
    /// Raised once a background collection's media cache has finished republishing
    /// — separate from <see cref="Changed"/>, because the
    /// downloadable resources keep their collection's id across that republish: a consumer that
    /// has cached one of the collection's files re-fetches exactly these, rather than the whole
    /// cache or the collection row. Never raised for a published collection.
    /// </summary>
    event Action<Guid> CollectionRepublished;

    /// <summary>Notifies every subscriber of an area, off the calling thread.</summary>
    void Notify(CA area);

    /// <summary>Notifies that one collection's storage copy has been republished.</summary>
    void NotifyCollectionRepublished(Guid collectionId);
}

using ZalviRel.Core.Enums;
using ZalviRel.Interfaces.Repositories;

namespace ZalviRel.UI.Services.Jobs;

/// <summary>
/// The cross-screen signal that the catalogue changed. A screen that derives its list from a different
/// unit of the same data than the one it acts on must be able to reload when the other side writes, or
/// its own buttons disagree with what it displays until someone navigates away and back.
/// </summary>
public sealed class CatalogNotifier : ICatalogNotifier
{
    /// <summary>Raised on every notification, so a screen watches only the areas it derives from.</summary>
    public event Action<CatalogArea>? Changed;

    /// <summary>Raised with the collection whose asset list changed completely.</summary>
    public event Action<Guid>? CollectionRepublished;

    /// <inheritdoc/>
    public void Notify(CatalogArea area) => Changed?.Invoke(area);

    /// <inheritdoc/>
    public void NotifyCollectionRepublished(Guid collectionId) => CollectionRepublished?.Invoke(collectionId);
}

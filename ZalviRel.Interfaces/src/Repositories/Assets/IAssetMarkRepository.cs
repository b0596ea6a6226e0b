using static ZalviRel.Core.Catalog.CatalogRequests;
using ZalviRel.Core.Enums.Assets;

namespace ZalviRel.Interfaces.Repositories.Assets;

/// <summary>
/// Per-asset editorial metadata — the marks a photographer and editor set.
/// An unset mark is <c>null</c>; setting it back to <c>null</c> clears it.
/// </summary>
public interface IAssetMarkRepository
{
    /// <summary>Sets or clears an asset's rating (1–5).</summary>
    Task SetRatingAsync(Guid assetId, int? rating, CancellationToken cancellationToken = default);

    /// <summary>Sets or clears the rating (1–5) on each given asset — the multi-select counterpart to <see cref="SetRatingAsync(Guid, int?, CancellationToken)"/>.</summary>
    Task SetRatingAsync(IReadOnlyCollection<Guid> assetIds, int? rating, CancellationToken cancellationToken = default);

    /// <summary>Sets or clears each given asset's editor's-choice flag.</summary>
    Task SetEditorPickAsync(IReadOnlyCollection<Guid> assetIds, EditorPick? pick, CancellationToken cancellationToken = default);

    /// <summary>Sets or clears each asset's color-label name. The name is opaque — the recognized set lives in the app.</summary>
    Task SetColorLabelAsync(IReadOnlyCollection<Guid> assetIds, string? colorLabel, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets several looks at once — each asset's own marks to its own values. The per-asset counterpart to the
    /// shared-looks set methods above, for when a selection mixes looks.
    /// </summary>
    Task SetLooksAsync(IReadOnlyCollection<AssetLook> looks, CancellationToken cancellationToken = default);

    /// <summary>Sets or clears an asset's retention (whether it survives the Rejected purge).</summary>
    Task SetRetentionAsync(Guid assetId, AssetRetention retention, CancellationToken cancellationToken = default);

    /// <summary>Sets or clears each given asset's retention — the multi-select counterpart to <see cref="SetRetentionAsync(Guid, AssetRetention, CancellationToken)"/>.</summary>
    Task SetRetentionAsync(IReadOnlyCollection<Guid> assetIds, AssetRetention retention, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces an asset's tags from a single source: links the given tag names, then drops that
    /// source's links to names no longer given. Empty names are ignored.
    /// </summary>
    Task SetTagsAsync(Guid assetId, IReadOnlyList<string> tagNames, TagSource source = TagSource.Editor, CancellationToken cancellationToken = default);

    /// <summary>
    /// Makes each asset carry exactly the names given beside its id, for one source — the plural of the
    /// one above: a name an asset no longer carries goes, and a name another asset carries still means
    /// what it meant.
    /// </summary>
    Task SetTagsAsync(IReadOnlyCollection<AssetTagNames> assets, TagSource source, CancellationToken cancellationToken = default);

    /// <summary>
    /// Puts the named tag on every given asset, beside whatever is there — one batch, for tagging a
    /// selection.
    /// </summary>
    Task AddTagAsync(IReadOnlyCollection<Guid> assetIds, string tagName, CancellationToken cancellationToken = default);

    /// <summary>Takes the named tag off every given asset — only the link, never the tag itself.</summary>
    Task RemoveTagAsync(IReadOnlyCollection<Guid> assetIds, string tagName, CancellationToken cancellationToken = default);
}

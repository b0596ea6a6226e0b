using ZalviRel.Core.Enums.Assets;

namespace ZalviRel.Core.Catalog;

/// <summary>
/// The filter + sort set of one query against <c>IAssetRepository.GetAssetsAsync</c> — what the
/// asset browser / grid / lightbox show. Immutable. A null member means "no constraint on this axis".
/// </summary>
/// <remarks>
/// <para>
/// One property = one predicate — meaningless combinations are never guessed. The two
/// "owner-scoping" members are distinct and most screens use <em>one</em> of them, not both:
/// <see cref="ClientId"/> is "escape the shooting default, show the whole client" — the
/// <see cref="ShootingId"/> == null slice an ordinary upload/watch lands in; <see cref="ProjectId"/> is
/// the global asset browser — one project's assets across ALL its shootings. A query supplying both
/// is a caller mistake, not a meaningful combination.
/// </para>
/// <para>
/// <see cref="Unassigned"/> filters on
/// <c>Asset.ShootingId IS NULL</c> — "needs attention / awaiting assignment". <see cref="Limit"/>/
/// <see cref="Offset"/> together page the result; <see cref="Limit"/> is also still used as a
/// plain "top N" by the list's first page. <see cref="OnlyClusterBest"/> hides non-best cluster
/// members (one candidate per group). <see cref="TagNames"/> is a catalog-AND tag filter.
/// </para>
/// <para>
/// <see cref="MinRating"/> / <see cref="MaxSharpnessScore"/> / <see cref="ColorLabels"/> are the
/// culling filters. <see cref="ColorLabels"/> is any-of — an asset passes if it has ANY one of the chosen
/// labels, not all (an asset's label is a single value, so any-of is the only sensible reading).
/// </para>
/// </remarks>
public sealed record AssetQuery {
    /// <summary>Only this client's assets — the full-tree view, escaping the shooting default. See the type summary for when to use this vs <see cref="ProjectId"/>.</summary>
    public Guid? ClientId { get; init; }

    /// <summary>Only this project's assets — across ALL its shootings. The one the global asset browser filters by. See the type summary for when to use this vs <see cref="ClientId"/>.</summary>
    public Guid? ProjectId { get; init; }

    /// <summary>Only this shooting's assets.</summary>
    public Guid? ShootingId { get; init; }

    /// <summary>Only this media type — the media-type filter chips.</summary>
    public AssetMediaType? MediaType { get; init; }

    /// <summary>Any-of camera-model filter. Empty/null = all models.</summary>
    public IReadOnlyCollection<string>? CameraModels { get; init; }

    /// <summary>Any-of lens-model filter. Empty/null = all lenses.</summary>
    public IReadOnlyCollection<string>? LensModels { get; init; }

    /// <summary>Minimum ISO (inclusive).</summary>
    public int? IsoMin { get; init; }

    /// <summary>Maximum ISO (inclusive).</summary>
    public int? IsoMax { get; init; }

    /// <summary>Minimum aperture (f-number, inclusive).</summary>
    public double? ApertureMin { get; init; }

    /// <summary>Maximum aperture (f-number, inclusive).</summary>
    public double? ApertureMax { get; init; }

    /// <summary>Minimum focal length in millimetres (inclusive).</summary>
    public double? FocalLengthMin { get; init; }

    /// <summary>Maximum focal length in millimetres (inclusive).</summary>
    public double? FocalLengthMax { get; init; }

    /// <summary>Lower bound for the best available capture time (<c>Asset.TakenAt ?? Asset.CreatedAt</c>), evaluated in UTC.</summary>
    public DateTime? DateTakenFrom { get; init; }

    /// <summary>Exclusive upper bound for the best available capture time (<c>Asset.TakenAt ?? Asset.CreatedAt</c>), evaluated in UTC.</summary>
    public DateTime? DateTakenTo { get; init; }

    /// <summary>Only client assets with no <c>Asset.ShootingId</c> (unassigned). Tri-state filters use false for "exclude the unassigned pool", not "no constraint".</summary>
    public bool? Unassigned { get; init; }

    /// <summary>Culling. Only assets rated at least this many stars (1–5). Null = no rating constraint.</summary>
    public int? MinRating { get; init; }

    /// <summary>Culling. Only client assets whose <c>ClientAsset.SharpnessScore</c> is at most this value.</summary>
    public double? MaxSharpnessScore { get; init; }

    /// <summary>When true (a "duplicate-detection" context), only cluster-best photos (and non-photos) are returned.</summary>
    public bool OnlyClusterBest { get; init; }

    /// <summary>Catalog-AND tag filter — only assets carrying EVERY one of these tag names. Empty/null = no constraint.</summary>
    public IReadOnlyCollection<string>? TagNames { get; init; }

    /// <summary>Culling. Only assets carrying ANY one of these color labels (see <c>AssetColorLabel</c>). Empty/null = no constraint.</summary>
    public IReadOnlyCollection<string>? ColorLabels { get; init; }

    /// <summary>When true, rejected (discarded) assets are hidden. An empty <see cref="AssetQuery"/> leaves this off and keeps discarded files visible.</summary>
    public bool ExcludeDiscarded { get; init; }

    /// <summary>When true, trashed (soft-deleted) assets are hidden. Independent of <see cref="ExcludeDiscarded"/>.</summary>
    public bool ExcludeTrashed { get; init; }

    /// <summary>A search text over the asset — the Source-panel Search box.</summary>
    public string? Search { get; init; }

    /// <summary>The result order.</summary>
    public AssetSortOrder Sort { get; init; }

    /// <summary>Maximum number of assets to return in this page; null = all.</summary>
    public int? Limit { get; init; }

    /// <summary>Number of leading assets to skip — offset paging; 0 = start at the first.</summary>
    public int Offset { get; init; }
}

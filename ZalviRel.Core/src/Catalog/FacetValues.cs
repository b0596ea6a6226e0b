using System.Collections.Generic;

namespace ZalviRel.Core.Catalog;

/// <summary>
/// The distinct, filterable facet values for one Project's Assets. Each list is the
/// values present on those Assets, excluding blanks.
/// </summary>
public sealed record FacetValues(
    IReadOnlyList<string> CameraModels,
    IReadOnlyList<string> LensModels,
    IReadOnlyList<string> ColorLabels);

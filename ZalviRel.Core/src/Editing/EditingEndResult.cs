/*
 * Outcome of ending editing; the optional counts, backup flags and times default to null.
 */
using System;

namespace ZalviRel.Core.Editing;

public sealed record EditingEndResult(
    EditingEndStatus Status,
    int? OriginalsReleased = null,
    bool? CatalogBackedUp = null,
    DateTime? CatalogBackedUpAt = null,
    bool? ProjectBackedUp = null,
    DateTime? ProjectBackedUpAt = null);

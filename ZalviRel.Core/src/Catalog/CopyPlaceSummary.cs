using System;
using ZalviRel.Core.Enums.Assets;

namespace ZalviRel.Core.Catalog;

/// <summary>
/// How well one storage place is covered, as the Storage page shows it.
/// </summary>
public sealed record CopyPlaceSummary(
    AssetCopyKind Kind,
    Guid TargetId,
    int Assets,
    int Unverified,
    int Missing,
    DateTime VerifiedAt)
{
    /// <summary>True when no Asset at the place is missing its copy.</summary>
    public bool IsComplete => Missing == 0;
}

using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Assets;

namespace ZalviRel.Core.Storage;

/// <summary>
/// The rule that turns raw copy records into a shooting's storage places
/// </summary>
public static class ShootingCopies
{
    /// <summary>
    /// Group the copies of a shooting's assets into one entry per place they live
    /// </summary>
    /// <param name="copies">Every copy of every asset in the shooting</param>
    /// <param name="changedAt">When each asset was last changed, keyed by its id—a bucket copy counts as current only if it was verified no earlier than that, so a bucket holding an older version falls short</param>
    /// <returns>One place per kind and target, ordered by kind, most recently verified first within each kind</returns>
    public static IReadOnlyList<ShootingCopyPlace> Summarize(IEnumerable<AssetCopy> copies, IReadOnlyDictionary<Guid, DateTime> changedAt)
    {
        // Both arguments are checked before copies is enumerated, so a null argument throws before
        // any grouping work is done.
        ArgumentNullException.ThrowIfNull(copies);
        ArgumentNullException.ThrowIfNull(changedAt);

        var places = new List<ShootingCopyPlace>();

        places.AddRange(
            copies.GroupBy(copy => (copy.Kind, copy.TargetId))
                .Select(group => new ShootingCopyPlace(
                    group.Key.Kind,
                    group.Key.TargetId,
                    group.Count(),
                    group.Count(copy =>
                        copy.Kind != AssetCopyKind.Bucket
                        || (!changedAt.TryGetValue(copy.AssetId, out var changed)
                            || copy.VerifiedAt >= changed)),
                    group.Max(copy => copy.VerifiedAt)))
                .OrderBy(place => place.Kind)
                .ThenByDescending(place => place.VerifiedAt));

        // Empty copies yield an empty list, not null.
        return places.AsReadOnly();
    }
}

/// <summary>
/// One place a shooting lives, together with what it holds of that shooting's assets
/// </summary>
/// <param name="Kind">What kind of place this is</param>
/// <param name="TargetId">The id of the target this place stands for</param>
/// <param name="Assets">How many of the shooting's assets this place holds a copy of</param>
/// <param name="Current">How many of those copies are still current—a stale bucket copy falls short here as well</param>
/// <param name="VerifiedAt">When a copy in this place was most recently verified</param>
public sealed record ShootingCopyPlace(AssetCopyKind Kind, Guid TargetId, int Assets, int Current, DateTime VerifiedAt);

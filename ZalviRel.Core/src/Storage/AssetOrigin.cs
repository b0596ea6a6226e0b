using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Assets;

namespace ZalviRel.Core.Storage;

/// <summary>
/// Where an asset's file stands with this host, stated in the operator's terms - here, on an archive drive that isn't
/// connected, released, lost or elsewhere - rather than as storage locations and copy states for them to work out.
/// </summary>
public static class AssetOrigin
{
    /// <summary>
    /// Where each of a host's assets stands, from the assets and the copies it knows about. An asset with nothing notable
    /// to say is absent from the map (its entry is <see cref="AssetOriginState.Unknown"/>).
    /// </summary>
    /// <param name="assets">The assets to judge - typically every asset this host knows about.</param>
    /// <param name="copies">Its copy rows, matched to assets by id; extra rows are ignored, missing ones read as none.</param>
    /// <param name="hostId">This host's identity, so a copy targeting this host counts as this host.</param>
    /// <param name="connectedDrives">The drive ids mounted on this host right now.</param>
    public static IReadOnlyDictionary<Guid, AssetOriginState> Map(
        IEnumerable<Asset> assets,
        IEnumerable<AssetCopy> copies,
        Guid hostId,
        IReadOnlySet<Guid> connectedDrives)
    {
        ArgumentNullException.ThrowIfNull(assets);
        ArgumentNullException.ThrowIfNull(copies);
        ArgumentNullException.ThrowIfNull(connectedDrives);

        // Grouping once turns per-asset copy lookups into dictionary hits instead of rescanning
        // copies for every asset.
        var copiesByAsset = copies.GroupBy(copy => copy.AssetId)
            .ToDictionary(group => group.Key, group => group.ToArray());
        var states = new Dictionary<Guid, AssetOriginState>();
        foreach (var asset in assets)
        {
            var state = Of(
                asset,
                copiesByAsset.TryGetValue(asset.Id, out var assetCopies) ? assetCopies : [],
                hostId,
                connectedDrives);
            // Unknown is left out of the map, so callers read a missing key as Unknown.
            if (state != AssetOriginState.Unknown)
            {
                states[asset.Id] = state;
            }
        }

        return states;
    }

    /// <summary>
    /// Where one asset's file stands, from the asset's own placement and the copies it knows about.
    /// </summary>
    /// <param name="asset">The asset being judged.</param>
    /// <param name="copies">The asset's copy rows, in any order.</param>
    /// <param name="hostId">This host's identity, so a copy targeting this host counts as this host.</param>
    /// <param name="connectedDrives">The drive ids mounted on this host right now.</param>
    public static AssetOriginState Of(
        Asset asset,
        IReadOnlyCollection<AssetCopy> copies,
        Guid hostId,
        IReadOnlySet<Guid> connectedDrives)
    {
        ArgumentNullException.ThrowIfNull(asset);
        ArgumentNullException.ThrowIfNull(copies);
        ArgumentNullException.ThrowIfNull(connectedDrives);

        // Order matters: each check returns on the first match, so earlier placements override
        // every copy-based answer below.
        if (asset.Retention == AssetRetention.Discarded)
        {
            return AssetOriginState.Unknown;
        }

        if (asset.StorageLocation == StorageLocation.Working)
        {
            return AssetOriginState.Here;
        }

        if (asset.RelativePath is null)
        {
            return AssetOriginState.Here;
        }

        // An archived asset is here only when its own target drive is mounted; a missing target id
        // reads as OnDrive.
        if (asset.StorageLocation == StorageLocation.Archive)
        {
            return asset.ArchiveTargetId is { } target && connectedDrives.Contains(target)
                ? AssetOriginState.Here
                : AssetOriginState.OnDrive;
        }

        // A copy that takes this host as its source, or a copy in this host's library, means the file
        // still sits here, so it wins over the release and drive checks below.
        if (copies.Any(copy => copy.Kind is AssetCopyKind.HostAsSource or AssetCopyKind.Library && copy.TargetId == hostId))
        {
            return AssetOriginState.Here;
        }

        // With no copy rows at all and no working placement, nothing says where the file went.
        if (copies.Count == 0)
        {
            return AssetOriginState.Lost;
        }

        // Release is checked before drives, so an asset with both a destination copy and a
        // disconnected archive copy reads as Released.
        if (copies.Any(copy => copy.Kind is AssetCopyKind.HostAsDestination or AssetCopyKind.Off))
        {
            return AssetOriginState.Released;
        }

        // Only archive copies on drives not mounted now count; a mounted one falls through to
        // Elsewhere.
        if (copies.Any(copy => copy.Kind == AssetCopyKind.ArchiveDrive && !connectedDrives.Contains(copy.TargetId)))
        {
            return AssetOriginState.OnDrive;
        }

        return AssetOriginState.Elsewhere;
    }
}

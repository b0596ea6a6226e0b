namespace ZalviRel.Core.Models.Assets;

/// <summary>
/// What is known about a retired hash once its asset row is gone from the catalogue.
/// One row per hash.
/// </summary>
public class AssetTombstone
{
    /// <summary>SHA-256 of the original bytes.</summary>
    public string ContentHash { get; set; } = string.Empty;

    /// <summary>What the retired asset was called.</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// When the asset's files were removed from this host's disks, if they were.
    /// </summary>
    public DateTime? ObjectsRemovedAt { get; set; }

    /// <summary>
    /// When the asset row was removed; objects may have been removed earlier, or never.
    /// </summary>
    public DateTime PurgedAt { get; set; }
}

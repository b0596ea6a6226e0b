using ZalviRel.Core.Enums.Assets;

namespace ZalviRel.Core.Models.Assets;

/// <summary>
/// One verified copy of an asset held at a target.
/// </summary>
public class AssetCopy
{
    /// <summary>
    /// An asset may have several copies, one per kind and target.
    /// </summary>
    public Guid AssetId { get; set; }
    public Asset Asset { get; set; } = null!;

    /// <summary>
    /// Kind tells apart the sorts of copy a target can hold.
    /// </summary>
    public AssetCopyKind Kind { get; set; }

    /// <summary>
    /// The target holding the copy.
    /// </summary>
    public Guid TargetId { get; set; }
    /// <summary>
    /// The copy counts as verified from this time on.
    /// </summary>
    public DateTime VerifiedAt { get; set; }

    /// <summary>Bytes verified, where known.</summary>
    public long? SizeBytes { get; set; }

    /// <summary>
    /// The target's opaque name for the copy, if it named one. Never parsed.
    /// </summary>
    public string? ExternalId { get; set; }
}

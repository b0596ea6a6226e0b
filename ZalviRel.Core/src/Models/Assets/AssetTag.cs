using ZalviRel.Core.Enums.Assets;

namespace ZalviRel.Core.Models.Assets;

/// <summary>
/// Join between an <see cref="Asset"/> and a <see cref="Tag"/>, with the
/// <see cref="Source"/> that produced it.
/// </summary>
public class AssetTag
{
    /// <summary>
    /// A tag may join an asset more than once only through a different Source.
    /// </summary>
    public Guid AssetId { get; set; }
    public Asset Asset { get; set; } = null!;
    public Guid TagId { get; set; }
    public Tag Tag { get; set; } = null!;
    public TagSource Source { get; set; }
}

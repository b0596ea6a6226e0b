using ZalviRel.Core.Enums.Assets;

namespace ZalviRel.Core.Models.Assets;

/// <summary>
/// One asset derived from part of another, with the source range it was taken from.
/// </summary>
public class AssetDerivation : BaseType
{
    /// <summary>
    /// Both ends are assets; the derived one covers SourceInSeconds to SourceOutSeconds of the
    /// source.
    /// </summary>
    public required Guid SourceAssetId { get; set; }
    public Asset SourceAsset { get; set; } = null!;

    public required Guid DerivedAssetId { get; set; }
    public Asset DerivedAsset { get; set; } = null!;

    /// <summary>
    /// Stored rather than derived from the kinds of the two assets.
    /// </summary>
    public DerivationKind Kind { get; set; }

    /// <summary>
    /// Source range, in seconds.
    /// </summary>
    public double SourceInSeconds { get; set; }

    /// <summary>
    /// The out point is the end of the range, so out minus in gives its length in seconds.
    /// </summary>
    public double SourceOutSeconds { get; set; }
}

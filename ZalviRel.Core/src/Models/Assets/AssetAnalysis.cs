using ZalviRel.Core.Enums.Assets;

namespace ZalviRel.Core.Models.Assets;

/// <summary>
/// Records that one kind of analysis has run over one asset. Absence means it has not
/// run.
/// </summary>
public class AssetAnalysis
{
    /// <summary>
    /// One record per asset and analysis kind marks that analysis as run.
    /// </summary>
    public Guid AssetId { get; set; }
    public Asset Asset { get; set; } = null!;

    /// <summary>
    /// Which analysis was run.
    /// </summary>
    public AssetAnalysisKind Kind { get; set; }

    /// <summary>
    /// Which model answered.
    /// </summary>
    public string ModelKey { get; set; } = null!;

    /// <summary>
    /// When that analysis finished for this asset.
    /// </summary>
    public DateTime CompletedAt { get; set; }
}

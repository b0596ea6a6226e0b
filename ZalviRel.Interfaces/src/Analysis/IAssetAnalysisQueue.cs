namespace ZalviRel.Interfaces.Analysis;

/// <summary>
/// Hands an asset's bytes to the background queue for analysis. Called after
/// ingest and after a rotation or replacement; the queue itself decides what an asset actually needs.
/// </summary>
public interface IAssetAnalysisQueue
{
    /// <summary>Queues analysis of <paramref name="assetId" />'s current bytes. Returns before any analysis runs.</summary>
    void Enqueue(Guid assetId);
}

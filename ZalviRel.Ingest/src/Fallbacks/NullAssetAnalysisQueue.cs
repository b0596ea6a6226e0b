/*
 * Accepts asset ids for analysis and discards them without doing anything.
 */
using ZalviRel.Interfaces.Analysis;

namespace ZalviRel.Ingest.Fallbacks;

public sealed class NullAssetAnalysisQueue : IAssetAnalysisQueue
{
    public void Enqueue(Guid assetId)
    {
    }
}

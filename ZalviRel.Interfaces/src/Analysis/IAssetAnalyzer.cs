using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Assets;

namespace ZalviRel.Interfaces.Analysis;

/// <summary>One kind of analysis, run against bytes the queue has already fetched.</summary>
public interface IAssetAnalyzer
{
    /// <summary>Which analysis this step performs — the slot <c>asset_analyses</c> rows hang off.</summary>
    AssetAnalysisKind Kind {get;}

    /// <summary>The model, pipeline or algorithm version this build would produce now — what a recorded result is compared against.</summary>
    string ModelKey {get;}

    /// <summary>
    /// Analyzes an asset, <b>updating the record (and any sidecar file) in place but not saving it</b>
    /// — the queue saves once after every step, so a picture is one write however many steps ran on
    /// it.
    /// </summary>
    /// <returns>
    /// <see langword="true" /> when it produced an answer, or when none was possible on this build
    /// (the queue records the false-result marker either way).
    /// </returns>
    /// <exception cref="Exception">When it could not run — unreachable engine, undecodable bytes. The queue retries with back-off.</exception>
    Task<bool> AnalyzeAsync(Asset asset, CancellationToken cancellationToken = default);
}

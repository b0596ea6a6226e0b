using ZalviRel.Analysis.Algorithms;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Interfaces.Analysis;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories.Assets;

namespace ZalviRel.Analysis.Analyzers;

/// <summary>
/// Scores how in-focus an asset is, from the detail in its image.
/// </summary>
/// <remarks>
/// What it enables is sorting keepers to the top by <c>sharpness_score</c>. Like the difference hash
/// it is model-free pixel arithmetic, so it runs without a weights file; taking the highest
/// regional Laplacian variance is what lets a sharp subject score well against a soft background.
/// </remarks>
public sealed class SharpnessAnalyzer : IAssetAnalyzer
{
    private readonly IAssetAnalysisRepository _analyses;
    private readonly IThumbnailService _thumbnails;

    public SharpnessAnalyzer(IAssetAnalysisRepository assets, IThumbnailService thumbnails)
    {
        _analyses = assets;
        _thumbnails = thumbnails;
    }

    public AssetAnalysisKind Kind => AssetAnalysisKind.Sharpness;

    public string? ModelKey => null;

    public async Task<bool> AnalyzeAsync(Asset asset, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(asset);

        // A video has no single image to focus-score; one frame would speak for a whole clip.
        if (asset is Video or Audio)
            return true;

        var imagePath = await _thumbnails.GetOrCreateAsync(asset, null, cancellationToken);
        if (imagePath is null)
            return false;

        // An image too small to score is an honest null; it keeps the previous value rather than
        // writing a false reading.
        var score = SharpnessScore.TryCompute(imagePath);
        if (score is null)
            return true;

        // Scores are only ever overwritten here, never cleared.
        await _analyses.SetSharpnessScoreAsync(asset.Id, score, cancellationToken);
        return true;
    }
}

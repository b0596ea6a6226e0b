using ZalviRel.Analysis.Algorithms;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Interfaces.Analysis;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories.Assets;

namespace ZalviRel.Analysis.Analyzers;

/// <summary>
/// Computes the difference hash duplicate detection keys on.
/// </summary>
/// <remarks>
/// Deliberately not model-gated. Perceptual hashing is deterministic arithmetic with nothing to
/// download, so this kind runs with no model bytes present.
/// </remarks>
public sealed class DuplicatesAnalyzer : IAssetAnalyzer
{
    private readonly IAssetAnalysisRepository _analyses;
    private readonly IThumbnailService _thumbnails;

    public DuplicatesAnalyzer(IAssetAnalysisRepository assets, IThumbnailService thumbnails)
    {
        _analyses = assets;
        _thumbnails = thumbnails;
    }

    public AssetAnalysisKind Kind => AssetAnalysisKind.Duplicates;

    public string? ModelKey => null;

    public async Task<bool> AnalyzeAsync(Asset asset, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(asset);

        // Video and audio have no single picture to hash, so this kind skips them.
        if (asset is Video or Audio)
            return true;

        var imagePath = await _thumbnails.GetOrCreateAsync(asset, null, cancellationToken);
        if (imagePath is null)
            return false;

        var hash = DifferenceHash.TryCompute(imagePath);
        // An unhashable image succeeds without writing anything, so any earlier hash it had stays
        // in place.
        if (hash is null)
            return true;

        await _analyses.SetPerceptualHashAsync(asset.Id, hash, cancellationToken);
        return true;
    }
}

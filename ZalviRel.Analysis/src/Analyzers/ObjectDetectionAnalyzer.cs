using ZalviRel.Analysis.Algorithms;
using ZalviRel.Analysis.Models;
using ZalviRel.Analysis.Onnx;
using ZalviRel.Analysis.Services;
using ZalviRel.Core.Analysis;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Interfaces.Analysis;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories.Assets;

namespace ZalviRel.Analysis.Analyzers;

/// <summary>
/// Finds animals, people, and vehicles in a still image and tags the file with their labels.
/// </summary>
public sealed class ObjectDetectionAnalyzer : IAssetAnalyzer
{
    private readonly IAssetAnalysisRepository _analyses;
    private readonly IAssetMarkRepository _marks;
    private readonly IThumbnailService _thumbnails;
    private readonly DetectionModel _model;
    private readonly AnalysisEntitlement _entitlement;

    public ObjectDetectionAnalyzer(
        IAssetAnalysisRepository analyses,
        IAssetMarkRepository marks,
        IThumbnailService thumbnails,
        DetectionModel model,
        AnalysisEntitlement entitlement)
    {
        _analyses = analyses;
        _marks = marks;
        _thumbnails = thumbnails;
        _model = model;
        _entitlement = entitlement;
    }

    public AssetAnalysisKind Kind => AssetAnalysisKind.Objects;

    /// <summary>The published detection model's key, once <see cref="DetectionModel"/> has resolved one.</summary>
    public string? ModelKey => _model.Descriptor?.Key;

    public async Task<bool> AnalyzeAsync(Asset asset, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(asset);

        // One still cannot speak for a clip, so this kind skips video and audio.
        if (asset is Video or Audio)
            return true;

        // Object detection is a trained detector, so it follows the same on-device tier as subject tagging.
        if (!await _entitlement.AllowsModelAnalysisAsync(cancellationToken: cancellationToken))
            return false;

        var descriptor = await _model.GetDescriptorAsync(cancellationToken);
        // Both lookups share a single load, so either they are both null or the detector is
        // usable.
        var detector = await _model.GetDetectorAsync(cancellationToken);
        // Nothing published answers no, never a failure. Keeping what this file already has is the
        // honest answer: it may have labels from an earlier analysis, and quietly removing those on a
        // machine that simply lost its model download would falsify search results on that machine.
        if (descriptor is null || detector is null)
            return true;

        var imagePath = await _thumbnails.GetOrCreateAsync(asset, null, cancellationToken);
        if (imagePath is null)
            return false;

        // The cancellation token only stops Task.Run from starting. Once Detect is running it does
        // not observe the token.
        var detections = await Task.Run(
            () => detector.Detect(SubjectTagging.Preprocess(imagePath, descriptor), descriptor),
            cancellationToken);

        // Replace rather than merge: re-running analysis with a model that has since changed its
        // labels must not leave a file carrying two vocabularies.
        await _analyses.ReplaceDetectionsAsync(asset.Id, detections, cancellationToken);

        // One tag per distinct label, not per detection: a night of dusk shots of the
        // same two deer is forty-odd detections and two labels.
        var labels = detections
            .Select(static detection => detection.Label)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // An empty list is still written, so detection tags from an earlier run are cleared along
        // with the detections.
        await _marks.SetTagsAsync(asset.Id, labels, TagSource.Detection, cancellationToken);
        return true;
    }
}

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
using Microsoft.Extensions.Logging;

namespace ZalviRel.Analysis.Analyzers;

/// <summary>
/// Describes what is in an image as vocabulary words, and keeps the picture's meaning under search.
/// </summary>
public sealed partial class SubjectAnalyzer : IAssetAnalyzer
{
    private readonly IAssetAnalysisRepository _analyses;
    private readonly IAssetMarkRepository _marks;
    private readonly IThumbnailService _thumbnails;
    private readonly SubjectModel _model;
    private readonly AnalysisEntitlement _entitlement;
    private readonly ILogger<SubjectAnalyzer> _logger;

    public SubjectAnalyzer(
        IAssetAnalysisRepository analyses,
        IAssetMarkRepository marks,
        IThumbnailService thumbnails,
        SubjectModel model,
        AnalysisEntitlement entitlement,
        ILogger<SubjectAnalyzer> logger)
    {
        _analyses = analyses;
        _marks = marks;
        _thumbnails = thumbnails;
        _model = model;
        _entitlement = entitlement;
        _logger = logger;
    }

    public AssetAnalysisKind Kind => AssetAnalysisKind.Subject;

    /// <summary>The published model's key, once <see cref="SubjectModel"/> has resolved one.</summary>
    public string? ModelKey => _model.Descriptor?.Key;

    public async Task<bool> AnalyzeAsync(Asset asset, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(asset);

        // One thumbnail cannot speak for a clip, and pretending it could would label a ten-minute
        // file by its first frame.
        if (asset is Video or Audio)
            return true;

        // Subject tagging is downloaded-model analysis, so it follows the shared on-device tier.
        if (!await _entitlement.AllowsModelAnalysisAsync(cancellationToken: cancellationToken))
            return false;

        // No usable model is an answer, not a failure: subject tagging is simply off.
        var descriptor = await _model.GetDescriptorAsync(cancellationToken);
        // This check runs before the thumbnail is built, so a machine without a model never
        // generates thumbnails for this kind.
        if (descriptor is null)
            return true;

        var imagePath = await _thumbnails.GetOrCreateAsync(asset, null, cancellationToken);
        if (imagePath is null)
            return false;

        var encoder = await _model.GetEncoderAsync(cancellationToken);
        var vocabulary = await _model.GetVocabularyAsync(cancellationToken);
        // These cannot be null once a descriptor exists, because the model sets the descriptor
        // last. This check is a guard, so it returns false.
        if (encoder is null || vocabulary is null)
            return false;

        // Decode and resize on the thread pool: the asset service may be on a UI-facing queue.
        var embedding = await Task.Run(
            () => encoder.Encode(SubjectTagging.Preprocess(imagePath, descriptor), descriptor),
            cancellationToken);

        // A width that disagrees with the vocabulary is a model shipped out of step with this build,
        // and ranking it silently would attach every tag to the wrong word, so nothing is stored.
        if (embedding.Length != vocabulary.Dimension)
        {
            LogDimensionMismatch(descriptor.Key, embedding.Length, vocabulary.Dimension);
            return false;
        }

        // The threshold and the cap are passed to SelectTags as they stand; what they bound is
        // decided by that method.
        var tags = SubjectTagging.SelectTags(embedding, vocabulary, AnalysisDefaults.SubjectTagThreshold, AnalysisDefaults.MaxSubjectTags);

        // The vector is filed under the model that produced it, for grouping and search.
        await _analyses.SetEmbeddingAsync(asset.Id, Embeddings.Pack(embedding), descriptor.Key, cancellationToken);

        // An empty answer is still written, so tags from an earlier run do not linger.
        await _marks.SetTagsAsync(asset.Id, tags, TagSource.Subject, cancellationToken);

        return true;
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Model {ModelKey} returned {Actual} values, but its vocabulary is {Expected}-dimensional.")]
    private partial void LogDimensionMismatch(string modelKey, int actual, int expected);
}

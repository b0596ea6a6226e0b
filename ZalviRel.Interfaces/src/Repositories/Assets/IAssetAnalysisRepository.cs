using ZalviRel.Core.Analysis;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Media;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Work;

namespace ZalviRel.Interfaces.Repositories.Assets;

/// <summary>
/// The artifacts of analysing an asset's bytes — capture metadata, sharpness, perceptual hash,
/// detections, embedding, and the similarity queries over them — plus the freshness markers that say
/// which recipe produced them and the work-list queries that decide what is left to be done.
/// </summary>
public interface IAssetAnalysisRepository
{
    /// <summary>Ids of accepted assets with no capture-metadata row yet. Backs the caller's backfill sweep.</summary>
    Task<IReadOnlyList<Guid>> GetIdsWithoutCaptureMetadataAsync(CancellationToken cancellationToken = default);

    /// <summary>Stores the capture artifact for an asset. Replaces any prior artifact and clears its stamp.</summary>
    Task SetCaptureMetadataAsync(Guid assetId, CaptureMetadata metadata, CancellationToken cancellationToken = default);

    /// <summary>Sets the asset's sharpness score; <c>null</c> clears it and its stamp.</summary>
    Task SetSharpnessScoreAsync(Guid assetId, double? score, CancellationToken cancellationToken = default);

    /// <summary>Sets the asset's perceptual hash (lowercase hex); <c>null</c> clears it and its stamp.</summary>
    Task SetPerceptualHashAsync(Guid assetId, string? perceptualHash, CancellationToken cancellationToken = default);

    /// <summary>Replaces every detection of this analysis for the asset; an empty set stamps "analysed, found nothing".</summary>
    Task ReplaceDetectionsAsync(Guid assetId, IReadOnlyList<AssetDetection> detections, CancellationToken cancellationToken = default);

    /// <summary>Stores the asset's embedding bytes and their stamp; <c>null</c> <paramref name="embedding"/> clears the artifact and the stamp.</summary>
    Task SetEmbeddingAsync(Guid assetId, byte[]? embedding, string? embeddingModel, CancellationToken cancellationToken = default);

    /// <summary>Assets nearest to the given one by cosine distance over the embedding, at most <paramref name="limit"/>, nearest first.</summary>
    Task<IReadOnlyList<SimilarAsset>> FindSimilarAsync(Guid assetId, int limit, Guid? shootingId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Makes the given assignments of a shooting's duplicate clusters true: writes every member's
    /// <c>duplicate_group_id</c> (null for a singleton) and stamps the duplicate-cluster analysis across
    /// the shooting.
    /// </summary>
    Task ApplyDuplicateClustersAsync(Guid shootingId, IReadOnlyList<DuplicateClusterAssignment> assignments, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stamps <paramref name="kind"/>'s analysis for the asset as complete under <paramref name="modelKey"/> —
    /// the recipe that produced its row. Written by the host's work executor once a recipe has had its turn,
    /// including the ones whose query turned up empty.
    /// </summary>
    Task SetAnalysisCompletedAsync(Guid assetId, AssetAnalysisKind kind, string modelKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// The assets of the shooting that at least one active host recipe has not yet reached. A recipe set that is
    /// empty has no work to be missing.
    /// </summary>
    Task<IReadOnlyList<Guid>> GetIdsPendingAnalysisInShootingAsync(Guid shootingId, IReadOnlyCollection<HostAnalyzerDescriptor> active, CancellationToken cancellationToken = default);
}

/*
 * Pairs an asset id with a double similarity score.
 */
namespace ZalviRel.Core.Analysis;

public sealed record SimilarAsset(Guid AssetId, double Similarity);

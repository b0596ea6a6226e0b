/*
 * A group of asset ids paired with one best asset id.
 */
namespace ZalviRel.Core.Analysis;

public sealed record DuplicateClusterAssignment(IReadOnlyList<Guid> AssetIds, Guid BestAssetId);

using ZalviRel.Analysis.Algorithms;
using ZalviRel.Core.Analysis;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Interfaces.Repositories.Assets;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Analysis.Services;

/// <summary>
/// Groups the frames of one shooting that are visually the same picture, so a sequence is strung together regardless of
/// whether those frames were produced in a burst or over a longer stretch.
/// </summary>
/// <remarks>
/// A frame belongs to a sequence by what it depicts, not by the shutter it was fired with. A drive produces those frames
/// as a burst; focus bracketing, exposure bracketing and a time-lapse fire on their own timing, so they have no burst at
/// all. Grouping only burst-mode captures would therefore leave every manually exposed sequence scattered through the
/// shooting as individual frames.
///
/// The grouping is a union-find over a pairwise hamming-distance threshold, so members are joined through chains rather
/// than only on a direct match: a pair at the far end of a span may differ more than one a frame apart, yet the run still
/// arrives as one unit.
/// </remarks>
public sealed partial class DuplicateClusterService(
    IAssetRepository assets,
    IAssetAnalysisRepository analyses,
    ILogger<DuplicateClusterService> logger)
{
    /// <summary>
    /// Whether two frames depict the same picture: their hashes differ by no more than this.
    /// </summary>
    private const int HammingCutoff = 12;

    /// <summary>
    /// Rebuilds the duplicate groups of one shooting from the perceptual hashes it already holds. Frames whose hash has not
    /// been computed yet are left out; they join a group once analysis catches up.
    /// </summary>
    public async Task<int> ClusterShootingAsync(Guid shootingId, CancellationToken cancellationToken = default)
    {
        var candidates = await assets.QueryAsync(new AssetQuery
        {
            ShootingId = shootingId,
            ExcludeDiscarded = true
        }, cancellationToken);

        // Frames without a hash are left out of grouping entirely. Missing capture times sort
        // first as DateTime.MinValue.
        var ordered = candidates.Where(asset => asset.PerceptualHash is not null)
            .OrderBy(asset => asset.DateTaken ?? DateTime.MinValue)
            .ThenBy(asset => asset.FileName, StringComparer.Ordinal)
            .ToList();

        // An empty result still goes to ApplyDuplicateClustersAsync, so groups that no longer hold
        // are replaced.
        var assignments = BuildClusters(ordered);
        await analyses.ApplyDuplicateClustersAsync(shootingId, assignments, cancellationToken);

        if (assignments.Count > 0 && logger.IsEnabled(LogLevel.Information))
        {
            var frames = assignments.Sum(assignment => assignment.AssetIds.Count);
            LogClustersBuilt(shootingId, assignments.Count, frames);
        }

        return assignments.Count;
    }

    /// <summary>
    /// Joins frames depicting the same picture into the groups a generator works with. Only groups with at least two
    /// members are returned; a frame that stands alone needs no group at all.
    /// </summary>
    internal static IReadOnlyList<DuplicateClusterAssignment> BuildClusters(IReadOnlyList<Asset> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        // The records arrive ordered by capture time and then by name, which makes the preferred frame of a group a pure
        // function of the data.
        var parent = new int[candidates.Count];
        // Each frame starts as its own root; indices refer to positions in the ordered list.
        for (var i = 0; i < parent.Length; i++)
            parent[i] = i;

        var hashes = candidates.Select(asset => DifferenceHash.Parse(asset.PerceptualHash)).ToArray();

        // Every pair inside the time window is compared, and a close pair joins their groups, so members chain through
        // one another.
        for (var i = 0; i < candidates.Count; i++)
        {
            for (var j = i + 1; j < candidates.Count; j++)
            {
                // The list is sorted by time, so once j falls outside the window every later j
                // does too. Frames without a capture time sort first and never break the loop
                // against each other.
                if (!WithinWindow(candidates[i], candidates[j]))
                    break;

                if (DifferenceHash.Distance(hashes[i], hashes[j]) <= HammingCutoff)
                    parent[Find(parent, i)] = Find(parent, j);
            }
        }

        var members = new Dictionary<int, List<Asset>>();
        for (var i = 0; i < candidates.Count; i++)
        {
            // Find with path halving rewrites parent entries as it goes, so every root is read
            // only after all unions are done.
            var root = Find(parent, i);
            if (!members.TryGetValue(root, out var group))
            {
                group = [];
                members[root] = group;
            }
            group.Add(candidates[i]);
        }

        return members.Values
            .Where(group => group.Count > 1)
            .Select(group => new DuplicateClusterAssignment(group.Select(asset => asset.Id).ToList(), PickBest(group).Id))
            .ToList();

        static int Find(int[] parent, int index)
        {
            while (parent[index] != index)
            {
                // Path halving keeps repeated finds near-constant without recursion.
                parent[index] = parent[parent[index]];
                index = parent[index];
            }

            return index;
        }
    }

    /// <summary>
    /// The frame a group presents: the sharpest, then the largest, then the first by name. A frame without a sharpness
    /// measurement ranks last but can still be picked, so a group always has a representative.
    /// </summary>
    private static Asset PickBest(List<Asset> members) => members
        .OrderByDescending(asset => asset.SharpnessScore ?? double.MinValue)
        .ThenByDescending(asset => (long)asset.ResolutionWidth * asset.ResolutionHeight)
        .ThenBy(asset => asset.FileName, StringComparer.Ordinal)
        .First();

    /// <summary>
    /// Whether two frames are close enough in time for them to belong together. Only frames that carry a capture time are
    /// bounded - one without it is left to the pairwise comparison alone rather than guessed about.
    /// </summary>
    private static bool WithinWindow(Asset left, Asset right) => left.DateTaken is not { } l
                                                                 || right.DateTaken is not { } r
                                                                 || (r - l).Duration() <= AnalysisDefaults.BurstWindow;

    [Microsoft.Extensions.Logging.LoggerMessage(Level = Microsoft.Extensions.Logging.LogLevel.Information, Message = "Shooting {ShootingId}: {ClusterCount} burst group(s) across {FrameCount} frame(s).")]
    private partial void LogClustersBuilt(Guid shootingId, int clusterCount, int frameCount);
}

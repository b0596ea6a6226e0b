using ZalviRel.Core.Enums;

namespace ZalviRel.Core.Media;

/// <summary>
/// Container-free keyframe snapping over a monotonically-ordered list of
/// I-frame timestamps. Mirrors the ffmpeg flags the backend uses
/// (<c>-ss</c> post-seek for Floor, pre-seek for Ceil).
/// </summary>
public static class KeyframeSnapping
{
    /// <summary>
    /// Snaps <paramref name="timeSeconds"/> to a keyframe in <paramref name="keyframeTimesSeconds"/>.
    /// Input must be sorted ascending and non-empty.
    /// </summary>
    public static double Snap(
        IReadOnlyList<double> keyframeTimesSeconds,
        double timeSeconds,
        KeyframeSnap direction)
    {
        ArgumentNullException.ThrowIfNull(keyframeTimesSeconds);
        // Required, not just documented: with an empty list Bracket would clamp ceil to -1 and
        // Floor would read index 0, both out of range.
        if (keyframeTimesSeconds.Count == 0)
            throw new ArgumentException(
                "At least one keyframe is required.",
                nameof(keyframeTimesSeconds));

        var (lo, hi) = Bracket(keyframeTimesSeconds, timeSeconds);

        return direction switch
        {
            KeyframeSnap.Floor => keyframeTimesSeconds[lo],
            KeyframeSnap.Ceil => keyframeTimesSeconds[hi],
            KeyframeSnap.Nearest => Nearest(keyframeTimesSeconds, timeSeconds, lo, hi),
            _ => throw new ArgumentOutOfRangeException(nameof(direction), direction, null),
        };
    }

    /// <summary>
    /// Returns the indices bracketing <paramref name="timeSeconds"/>: the largest
    /// index whose value is &lt;= timeSeconds (the floor) and the smallest index
    /// whose value is &gt;= timeSeconds (the ceiling). At boundary positions the
    /// two indices are equal; at out-of-range positions they clamp to the list ends.
    /// </summary>
    private static (int FloorIndex, int CeilIndex) Bracket(
        IReadOnlyList<double> keyframes,
        double timeSeconds)
    {
        // Hand-rolled lower-bound search (LINQ-free, allocation-free per call).
        int low = 0;
        int high = keyframes.Count;
        while (low < high)
        {
            int mid = low + ((high - low) >> 1);
            // Using <= steps past equal entries, so exact matches and duplicates leave low just
            // after the last match.
            if (keyframes[mid] <= timeSeconds)
                low = mid + 1;
            else
                high = mid;
        }

        // `low` is the first index whose value > timeSeconds (the ceiling).
        // floor index is `low - 1` when low > 0, else 0 (target precedes every keyframe).
        int ceil = low;
        // Example with keyframes [0, 2, 4]: t=3 gives floor 2 and ceil 4; t=-1 gives 0 for both,
        // so Floor can return a time later than t.
        int floor = ceil > 0 ? ceil - 1 : 0;

        // At a boundary `low` lands one past the matching entry; pull back to it.
        if (ceil > 0 && keyframes[ceil - 1] == timeSeconds)
            ceil = floor;

        // Clamp ceil into the array so out-of-range targets resolve to the last entry.
        ceil = Math.Min(keyframes.Count - 1, ceil);

        return (floor, ceil);
    }

    private static double Nearest(
        IReadOnlyList<double> keyframes,
        double timeSeconds,
        int floorIndex,
        int ceilIndex)
    {
        var floor = keyframes[floorIndex];
        var ceil = keyframes[ceilIndex];
        // A target exactly midway goes to the earlier keyframe; out-of-range targets have equal
        // indices, so the nearer list end wins.
        return (timeSeconds - floor) <= (ceil - timeSeconds) ? floor : ceil;
    }
}

/*
 * Moves a time in seconds onto a keyframe time, choosing the keyframe at or before it, the one at
 * or after it, or the closer of the two. Snap checks the input, Bracket finds the two neighbouring
 * keyframe indices, and the chosen direction picks one of them, with Nearest comparing distances.
 * The keyframe list must be sorted ascending, because Bracket binary-searches it.
 */
using System;
using System.Collections.Generic;
using ZalviRel.Core.Enums.Media;

namespace ZalviRel.Core.Media.Videos;

public static class KeyframeSnapping
{
    public static double Snap(IReadOnlyList<double> keyframeTimesSeconds, double timeSeconds, KeyframeSnap direction)
    {
        ArgumentNullException.ThrowIfNull(keyframeTimesSeconds);
        if (keyframeTimesSeconds.Count == 0)
        {
            throw new ArgumentException("At least one keyframe is required.", nameof(keyframeTimesSeconds));
        }

        // A null list or an empty list throws before this point, so both indices returned here are
        // always valid.
        var (floorIndex, ceilIndex) = Bracket(keyframeTimesSeconds, timeSeconds);

        return direction switch
        {
            KeyframeSnap.Floor => keyframeTimesSeconds[floorIndex],
            KeyframeSnap.Ceil => keyframeTimesSeconds[ceilIndex],
            KeyframeSnap.Nearest => Nearest(keyframeTimesSeconds, timeSeconds, floorIndex, ceilIndex),
            _ => throw new ArgumentOutOfRangeException(nameof(direction), direction, null),
        };
    }

    /// <summary>
    /// Upper-bound binary search: positionIndex ends at the first keyframe strictly greater than
    /// the time. For keyframes [0, 2, 4] and time 3 it ends at 2, so floor is 1 (value 2) and ceil
    /// is 2 (value 4).
    /// </summary>
    private static KeyframePair Bracket(IReadOnlyList<double> keyframes, double timeSeconds)
    {
        var positionIndex = 0;
        var high = keyframes.Count;
        while (positionIndex < high)
        {
            var middle = positionIndex + ((high - positionIndex) >> 1);
            if (keyframes[middle] <= timeSeconds)
            {
                positionIndex = middle + 1;
            }
            else
            {
                high = middle;
            }
        }

        var ceilIndex = positionIndex;
        // A time before the first keyframe clamps floor to index 0, so Floor returns the first
        // keyframe too.
        var floorIndex = ceilIndex > 0 ? ceilIndex - 1 : 0;

        // On an exact hit, such as time 2 in [0, 2, 4], ceil is pulled back to the floor index so
        // Ceil returns 2, not 4.
        var exactMatch = ceilIndex > 0 && keyframes[ceilIndex - 1] == timeSeconds;
        if (exactMatch)
        {
            ceilIndex = floorIndex;
        }
        else
        {
            // A time past the last keyframe would leave ceil at Count, so it is clamped to the
            // last index.
            ceilIndex = Math.Min(keyframes.Count - 1, ceilIndex);
        }

        return new KeyframePair(floorIndex, ceilIndex);
    }

    private static double Nearest(IReadOnlyList<double> keyframes, double timeSeconds, int floorIndex, int ceilIndex)
    {
        var floorValue = keyframes[floorIndex];
        var ceilValue = keyframes[ceilIndex];
        // Ties go to the floor: time 3 between 2 and 4 returns 2.
        return (timeSeconds - floorValue) <= (ceilValue - timeSeconds) ? floorValue : ceilValue;
    }

    private sealed record KeyframePair(int Floor, int Ceil);
}

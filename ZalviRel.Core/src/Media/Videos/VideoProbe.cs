/*
 * Probe results for a video: duration, optional frame rate, video stream index and sorted keyframe
 * times, with snapping onto those keyframes.
 */
using System;
using System.Collections.Generic;
using ZalviRel.Core.Enums.Media;

namespace ZalviRel.Core.Media.Videos;

public sealed record VideoProbe
{
    public required TimeSpan Duration { get; init; }

    public double? FrameRate { get; init; }

    public int VideoStreamIndex { get; init; }

    public required IReadOnlyList<double> KeyframeTimesSeconds { get; init; }

    /// <summary>
    /// Passes the call to KeyframeSnapping.Snap, so an empty keyframe list throws
    /// ArgumentException.
    /// </summary>
    public double SnapToKeyframe(double timeSeconds, KeyframeSnap direction) =>
        KeyframeSnapping.Snap(KeyframeTimesSeconds, timeSeconds, direction);
}

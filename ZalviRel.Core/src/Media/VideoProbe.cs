using ZalviRel.Core.Enums;

namespace ZalviRel.Core.Media;

/// <summary>
/// Output of <see cref="IVideoProbe.ProbeAsync"/>. Wraps the ffprobe call into
/// a single object the trim-strip + split paths consume. The keyframe list is
/// monotonically ordered (ffprobe returns packets in stream order); trim
/// in/out times are snapped against it so a copy-mode clip starts and ends on
/// a decodable boundary.
/// </summary>
public sealed record VideoProbe
{
    /// <summary>Container-reported duration. ffprobe's <c>format.duration</c>.</summary>
    public required TimeSpan Duration { get; init; }

    /// <summary>Average frame rate; <c>null</c> when ffprobe couldn't compute one (corrupt files, raw streams).</summary>
    public double? FrameRate { get; init; }

    /// <summary>ffprobe stream index of the video stream the keyframes came from.</summary>
    public int VideoStreamIndex { get; init; }

    /// <summary>Sorted seconds list of I-frame times for the video stream. Used by the snap helpers.</summary>
    public required IReadOnlyList<double> KeyframeTimesSeconds { get; init; }

    /// <summary>
    /// Snaps a target time to the requested keyframe direction — Floor for
    /// trim-in (so the earliest decodable frame still covers in), Ceil for
    /// trim-out (so the latest decodable frame covers out).
    /// </summary>
    public double SnapToKeyframe(double timeSeconds, KeyframeSnap direction)
        => KeyframeSnapping.Snap(KeyframeTimesSeconds, timeSeconds, direction);
}

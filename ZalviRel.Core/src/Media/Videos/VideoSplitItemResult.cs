/*
 * Outcome of one split segment: its status, keyframe-snapped in and out times, and either a
 * derived asset id or an error.
 */
using System;

namespace ZalviRel.Core.Media.Videos;

public sealed record VideoSplitItemResult
{
    public required SplitSegment Segment { get; init; }

    public VideoSplitStatus Status { get; init; }

    public double SnappedInSeconds { get; init; }

    public double SnappedOutSeconds { get; init; }

    public Guid? DerivedAssetId { get; init; }

    public string? ErrorMessage { get; init; }
}

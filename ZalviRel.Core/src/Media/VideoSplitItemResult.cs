/*
 * Records the result of splitting one video segment: its status, the snapped in and out times in
 * seconds, an optional derived asset id and an error message.
 */
using ZalviRel.Core.Enums;
using ZalviRel.Core.Models;

namespace ZalviRel.Core.Media;

public sealed record VideoSplitItemResult
{
    public required SplitSegment Segment { get; init; }

    public VideoSplitStatus Status { get; init; }

    public double SnappedInSeconds { get; init; }

    public double SnappedOutSeconds { get; init; }

    public Guid? DerivedAssetId { get; init; }

    public string ErrorMessage { get; init; }
}

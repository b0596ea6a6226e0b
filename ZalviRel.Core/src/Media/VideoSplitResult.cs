using ZalviRel.Core.Enums;

namespace ZalviRel.Core.Media;

/// <summary>
/// In-memory carrier between <see cref="IVideoProbe.WriteSplitAsync"/> and the
/// persistence half (<see cref="ISplitCommitter.CommitAsync"/>). The HTTP
/// endpoint hands this value verbatim to the InsertSplit store binding so the
/// segment rows reference the source's parent_asset_id, folder, and retention
/// successfully.
/// </summary>
public sealed record VideoSplitResult
{
    /// <summary>One entry per emitted segment, in emit order.</summary>
    public required IReadOnlyList<VideoSplitItemResult> Items { get; init; }

    /// <summary>
    /// The retention applied to the source after splitting succeeded — surfaces
    /// the "Delete Source" outcome to the caller without re-reading the row.
    /// </summary>
    public AssetRetention SourceRetention { get; init; }

    /// <summary>
    /// <c>true</c> when <c>DeleteSource</c> was requested but the source lives
    /// in a container other than the folder. Splits committed successfully;
    /// the caller surfaces a warning that the original file is untouched.
    /// </summary>
    public bool SourceUnavailable { get; init; }
}

using ZalviRel.Core.Enums.Assets;

namespace ZalviRel.Core.Media.Videos;

/// <summary>
/// The outcome of splitting a video into segments.
/// </summary>
public sealed record VideoSplitResult
{
    /// <summary>Gets the produced segments.</summary>
    public required IReadOnlyList<VideoSplitItemResult> Items { get; init; }

    /// <summary>
    /// Gets the source's chosen retention.
    /// </summary>
    public AssetRetention SourceRetention { get; init; }

    /// <summary>
    /// Gets a value indicating whether the source's file no longer exists.
    /// </summary>
    public bool SourceUnavailable { get; init; }
}

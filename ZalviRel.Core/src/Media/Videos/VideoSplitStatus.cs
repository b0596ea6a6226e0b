namespace ZalviRel.Core.Media.Videos;

/// <summary>
/// Result of splitting a video into segments.
/// </summary>
public enum VideoSplitStatus
{
    /// <summary>
    /// Every segment rendered.
    /// </summary>
    Created,

    /// <summary>A segment failed to render; its partial file was removed. The
    /// caller records nothing for this run — a redone split replaces every
    /// segment, so none survive a failure.</summary>
    Failed
}

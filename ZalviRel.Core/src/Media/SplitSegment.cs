namespace ZalviRel.Core.Media;

/// <summary>
/// One contiguous segment to emit during a video split. Times are in seconds
/// relative to the source timeline; the writer applies them as <c>-ss</c> /
/// <c>-to</c> in a copy-mode ffmpeg invocation. <see cref="Name"/> is the
/// on-disk asset name ZalviRel will create — typically <c>"{parent}-cN"</c>
/// where <c>N</c> goes 1..K.
/// </summary>
public sealed record SplitSegment
{
    /// <summary>Segment start, seconds relative to the source timeline.</summary>
    public required double InSeconds { get; init; }

    /// <summary>Segment end, seconds relative to the source timeline.</summary>
    public required double OutSeconds { get; init; }

    /// <summary>Asset name for the emitted segment (extension is appended by the writer).</summary>
    public string? Name { get; init; }
}

namespace ZalviRel.Core.Media;

/// <summary>
/// Per-segment progress snapshot the <see cref="IVideoProbe.WriteSplitAsync"/>
/// caller surfaces to its progress sink (SSE on the backend). The bar reads as
/// <c>Completed / Total</c> and the status line renders <see cref="CurrentName"/>
/// while the current segment is being extracted.
/// </summary>
public readonly record struct VideoSplitProgress(
    int CompletedSegments,
    int TotalSegments,
    string CurrentName);

/*
 * Progress of a split job as a count of completed segments and the current segment's name.
 */
namespace ZalviRel.Core.Media.Videos;

public readonly record struct VideoSplitProgress(int CompletedSegments, int TotalSegments, string CurrentName);

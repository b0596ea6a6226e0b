namespace ZalviRel.Core.Media.Publishing;

/// <summary>
/// Reports the progress of a media export.
/// </summary>
/// <param name="Done">The number of media considered so far (published, skipped as already up to date, or failed).</param>
/// <param name="Total">The total number of media to consider.</param>
/// <param name="FileName">The library-relative path of the media most recently considered.</param>
public sealed record MediaPublishProgress(int Done, int Total, string FileName);

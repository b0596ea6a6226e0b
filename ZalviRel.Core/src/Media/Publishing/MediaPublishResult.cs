namespace ZalviRel.Core.Media.Publishing;

/// <summary>
/// The outcome of a media export: what was published, what was already up to
/// date, and what could not be published because of problems.
/// </summary>
/// <param name="Published">The number of media exported.</param>
/// <param name="Skipped">The number of media already exported and up to date, left untouched.</param>
/// <param name="Unsupported">The number of media not supported for export.</param>
/// <param name="Failed">The number of media that could not be exported because of a problem.</param>
public sealed record MediaPublishResult(int Published, int Skipped, int Unsupported, int Failed);

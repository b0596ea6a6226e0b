namespace ZalviRel.Core.Archive;

/// <summary>
/// The outcome of finishing off one archive run: counts, byte total, and the human-readable
/// failure notes. <see cref="Succeeded"/> holds only when there are no failures and the run
/// was not cancelled.
/// </summary>
public sealed record ArchiveResult(int ProcessedFiles, long Bytes, IReadOnlyList<string> Failures, bool Cancelled)
{
    /// <summary>
    /// An empty failure list alone is not success: a cancelled run with zero failures still reports
    /// false.
    /// </summary>
    public bool Succeeded => this.Failures.Count == 0 && !this.Cancelled;
}

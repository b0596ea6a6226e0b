/*
 * Holds the outcome of scanning one source root: each file's content hash and known flag, plus the
 * paths that could not be read, with counts derived from Items.
 */
using ZalviRel.Core.Models;

namespace ZalviRel.Core.Ingest;

public sealed record IngestScanItem(IngestSourceFile File, string ContentHash, bool IsKnown);

public sealed class IngestScanResult
{
    public required string SourceRoot { get; init; }

    public required IReadOnlyList<IngestScanItem> Items { get; init; }

    public required IReadOnlyList<string> UnreadablePaths { get; init; }

    public int NewCount => Items.Count(item => !item.IsKnown);

    public int KnownCount => Items.Count(item => item.IsKnown);

    /// <summary>
    /// Only new items count, so a new 10-byte file and a known 20-byte file give 10.
    /// </summary>
    public long NewBytes => Items.Where(item => !item.IsKnown).Sum(item => item.File.SizeBytes);
}

namespace ZalviRel.Core.Ingest.Scan;

/// <summary>
/// Everything found while scanning a source: known files (skipped), new files (importable,
/// with content hashes ready), returning files, and what was skipped.
/// </summary>
public sealed class IngestScanResult
{
    /// <summary>The folder that was scanned.</summary>
    public required string SourceRoot { get; init; }

    /// <summary>Every media file found, new and already imported.</summary>
    public required IReadOnlyList<IngestScanItem> Items { get; init; }

    /// <summary>Paths the OS refused to enumerate.</summary>
    public required IReadOnlyList<string> UnreadablePaths { get; init; }

    /// <summary>Count of files skipped, by lower-cased extension. An empty dictionary means none.</summary>
    public IReadOnlyDictionary<string, int> SkippedByExtension { get; init; } =
        new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>Total files skipped across all extensions.</summary>
    public int SkippedCount => SkippedByExtension.Values.Sum();

    /// <summary>Media files kept out of the ingest.</summary>
    public int SkippedMediaCount { get; init; }

    /// <summary>New files this scan.</summary>
    public int NewCount => Items.Count(item => !item.IsKnown && item.Returning is null);

    /// <summary>Already-imported files skipped this scan.</summary>
    public int KnownCount => Items.Count(item => item.IsKnown && item.Returning is null);

    /// <summary>New media that is a duplicate of another file on the same source.</summary>
    public int DuplicateOnSourceCount { get; init; }

    /// <summary>Returning files found in the project's trash bin.</summary>
    public int InBinCount => Items.Count(item => item.Returning == ReturningKind.InBin);

    /// <summary>Previously purged returning files that are not in the project bin.</summary>
    public int PurgedCount => Items.Count(item => item.Returning == ReturningKind.Purged);

    /// <summary>How many media files carry sidecars.</summary>
    public int WithSidecarsCount => Items.Count(item => item.File.HasSidecars);

    /// <summary>Bytes in new media only (not counting sidecars or known files).</summary>
    public long NewBytes => Items.Where(item => !item.IsKnown && item.Returning is null).Sum(item => item.File.SizeBytes);

    /// <summary>The same scan with the returning files of one kind no longer marked as returning.</summary>
    public IngestScanResult Accepting(ReturningKind kind) =>
        new()
        {
            SourceRoot = SourceRoot,
            Items = [.. Items.Select(item =>
                item.Returning == kind ? item with { Returning = null } : item)],
            UnreadablePaths = UnreadablePaths,
            SkippedByExtension = SkippedByExtension,
            SkippedMediaCount = SkippedMediaCount,
            DuplicateOnSourceCount = DuplicateOnSourceCount,
        };
}

using ZalviRel.Core.Enums;
using ZalviRel.Core.Ingest.Scan;

namespace ZalviRel.Core.Ingest;

/// <summary>The outcome for one file in a run.</summary>
public sealed record IngestItemResult(IngestSourceFile File, IngestItemStatus Status, string TargetPath, string Error);

public sealed class IngestResult
{
    public required IReadOnlyList<IngestItemResult> Items { get; init; }

    public required bool Cancelled { get; init; }

    /// <summary>Every shooting the run filed into: the chosen one and any it was routed on to.</summary>
    public IReadOnlyList<Guid> ShootingIds { get; init; } = [];

    /// <summary>Sidecars of files the library already held, copied beside their library copy.</summary>
    public int SidecarsAdopted { get; init; }

    /// <summary>
    /// Each count re-scans Items on every access. Items with any other status fall into none of the
    /// three totals.
    /// </summary>
    public int ImportedCount => Items.Count(item => item.Status == IngestItemStatus.Imported);

    public int SkippedCount => Items.Count(item => item.Status == IngestItemStatus.SkippedKnown);

    public int FailedCount => Items.Count(item => item.Status == IngestItemStatus.Failed);
}

namespace ZalviRel.Core.Ingest.Inventory;

/// <summary>
/// One volume folder that looks like a shoot worth ingesting — produced by the
/// inventory scan: a folder holding camera media files, minus the
/// ones already known to the catalog.
///
/// Counts and times are about the media files the scan saw in that folder only,
/// not the folder's total size, and the times come from file timestamps — a copy
/// gets a fresh one — so they are a hint about when the snapshot was taken, not
/// true capture dates.
/// </summary>
public sealed record InventoryCandidate(
    string FolderPath,
    string? SuggestedTitle,
    int MediaFileCount,
    long TotalBytes,
    int NotLocalCount,
    DateTime? EarliestWriteUtc,
    DateTime? LatestWriteUtc);

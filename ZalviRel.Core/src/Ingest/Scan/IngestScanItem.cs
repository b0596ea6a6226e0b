using ZalviRel.Core.Ingest;

namespace ZalviRel.Core.Ingest.Scan;

/// <summary>A source file plus its status against the project.</summary>
public sealed record IngestScanItem(
    IngestSourceFile File,
    string ContentHash,
    bool IsKnown,
    ReturningKind? Returning = null);

using ZalviRel.Core.Enums;

namespace ZalviRel.Core.Ingest;

/// <summary>A media file found on an ingest source, awaiting or past import.</summary>
public sealed record IngestSourceFile(
    string SourcePath,
    string FileName,
    long SizeBytes,
    AssetMediaType MediaType);

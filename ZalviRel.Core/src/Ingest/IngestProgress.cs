namespace ZalviRel.Core.Ingest;

/// <summary>A progress snapshot of an import run.</summary>
public sealed record IngestProgress(
    IngestPhase Phase,
    int ProcessedFiles,
    int TotalFiles,
    long ProcessedBytes,
    long TotalBytes,
    string CurrentFileName);

namespace ZalviRel.Core.Ingest;

/// <summary>
/// The step an import run is in, reported with its progress.
/// </summary>
public enum IngestPhase
{
    Scanning,
    Copying,
    Verifying,
    Registering,
    Summarizing,
    Completed
}

/// <summary>
/// What became of one file of an import run.
/// </summary>
public enum IngestItemStatus
{
    Imported,
    SkippedKnown,
    Duplicate,
    FiledFile,
    Failed
}

namespace ZalviRel.Core.Ingest.Relocation;

/// <summary>
/// One top-level folder under a root that the relocation will not move — bytes
/// that would otherwise be silently stranded once the root path disappears.
/// </summary>
public sealed record LeftBehindFolder(string Path, long Bytes);

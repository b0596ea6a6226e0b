namespace ZalviRel.Core.Archive;

/// <summary>A mounted drive as the OS sees it — the fingerprint before it is matched to a record.</summary>
public sealed record ArchiveDriveCandidate(string RootPath, string? VolumeLabel, long CapacityBytes, long FreeBytes);

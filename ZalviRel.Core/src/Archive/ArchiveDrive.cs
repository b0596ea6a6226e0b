namespace ZalviRel.Core.Archive;

/// <summary>
/// A drive the run crosses, keyed by the server's id and stamped with what the free space was
/// measured at, so a run that outlives the free-space window says how stale its gate was.
/// </summary>
public sealed record ArchiveDrive(Guid TargetId, string RootPath, string? VolumeLabel, long CapacityBytes, long FreeBytes);

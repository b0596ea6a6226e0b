namespace ZalviRel.Core.Storage;

/// <summary>
/// What it did to release a place's local copies
/// </summary>
/// <param name="FilesDeleted">How many local files it removed</param>
/// <param name="BytesFreed">How much room those local files took up</param>
public sealed record LocalCopyReleaseResult(LocalCopyReleaseStatus Status, int FilesDeleted, long BytesFreed);

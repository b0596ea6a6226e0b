namespace ZalviRel.Core.Media.Checks;

/// <summary>
/// The outcome of removing copies of files already purged from the system.
/// </summary>
/// <param name="FilesDeleted">The number of library files removed.</param>
/// <param name="CacheFilesDeleted">The number of cache-held copies removed.</param>
/// <param name="BytesFreed">The number of bytes the removed copies occupied.</param>
/// <param name="Kept">The number of purged assets whose copies were kept.</param>
public sealed record PurgedFileCleanupResult(
	int FilesDeleted,
	int CacheFilesDeleted,
	long BytesFreed,
	int Kept);

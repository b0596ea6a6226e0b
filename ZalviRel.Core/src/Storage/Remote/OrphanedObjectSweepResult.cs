namespace ZalviRel.Core.Storage.Remote;

/// <summary>Summary of an orphaned-object sweep run.</summary>
public sealed record OrphanedObjectSweepResult(
	bool Applied,
	int ObjectsScanned,
	int Orphans,
	long BytesFreed,
	int Deleted,
	int Failed);

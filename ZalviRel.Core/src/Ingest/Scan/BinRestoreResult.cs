namespace ZalviRel.Core.Ingest.Scan;

/// <summary>
/// What a restore from the project's bin did, as counts rather than a bare
/// 'did anything' boolean.
/// </summary>
public sealed record BinRestoreResult(int Restored, int InBinShooting);

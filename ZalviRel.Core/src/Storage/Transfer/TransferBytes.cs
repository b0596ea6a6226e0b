namespace ZalviRel.Core.Storage.Transfer;

using ZalviRel.Core.Enums;

/// <summary>
/// Byte counts a running transfer reports outward, with which way the
/// bytes are moving.
/// </summary>
/// <param name="Processed">Bytes finished so far.</param>
/// <param name="Total">Bytes the manifest expects.</param>
/// <param name="Direction">Which way the data is moving.</param>
public sealed record TransferBytes(long Processed, long Total, TransferDirection Direction);

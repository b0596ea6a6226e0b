namespace ZalviRel.Core.Storage.Transfer;

using ZalviRel.Core.Enums;

/// <summary>
/// Report of one in-flight transfer.
/// </summary>
/// <param name="Phase">What is being done.</param>
/// <param name="ProcessedFiles">Files finished so far.</param>
/// <param name="TotalFiles">Files the plan moves.</param>
/// <param name="ProcessedBytes">Bytes finished so far.</param>
/// <param name="TotalBytes">Bytes the plan moves.</param>
/// <param name="CurrentFileName">The file being moved now; null while between files.</param>
public sealed record ShootingTransferProgress(
    ShootingTransferPhase Phase,
    int ProcessedFiles,
    int TotalFiles,
    long ProcessedBytes,
    long TotalBytes,
    string? CurrentFileName)
{
    /// <summary>
    /// Gets which way the data is moving (upload or download), for the
    /// host's per-direction transfer gauges; None outside a running
    /// transfer.
    /// </summary>
    public TransferDirection Direction => Phase switch
    {
        ShootingTransferPhase.Uploading => TransferDirection.Up,
        ShootingTransferPhase.Downloading => TransferDirection.Down,
        _ => TransferDirection.None,
    };
}

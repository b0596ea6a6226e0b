using System;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Storage.Transfer;

namespace ZalviRel.Core.Work;

/// <summary>A long host operation that reports progress while it runs, so the app's status line can show what the host is
/// busy with.</summary>
/// <param name="Id">The job's identity.</param>
/// <param name="Kind">Which operation this is.</param>
/// <param name="Title">A short label for the operation as a whole, for example <c>Backing up to Archive ALPHA</c> or
/// <c>Copying 4 assets to office</c>.</param>
/// <param name="Processed">Units of work finished so far (copies, files, assets analyzed).</param>
/// <param name="Total">Units of work expected in all, or 0 when it isn't known yet (for example while counting files).</param>
/// <param name="Detail">What's being processed right now - a file name or an asset name.</param>
/// <param name="Error">Why the job failed, or <c>null</c> when it hasn't.</param>
/// <param name="Bytes">Bytes moved by the current byte-based step, or <c>null</c> for work without a reliable
/// byte count.</param>
/// <param name="BytesPerSecond">Recent average byte rate for the current step, or <c>0</c> when it isn't known yet.</param>
/// <param name="AverageBytesPerSecond">Average whole-step byte rate for work that has moved data, or <c>0</c> when
/// unknown.</param>
/// <param name="AverageUnitsPerSecond">Average unit rate for analysis steps that don't move bytes, or <c>0</c> when
/// unknown.</param>
public sealed record BackgroundJob(
    Guid Id,
    BackgroundJobKind Kind,
    string Title,
    long Processed,
    long Total,
    string Detail,
    string? Error,
    TransferBytes? Bytes = null,
    long BytesPerSecond = 0,
    long AverageBytesPerSecond = 0,
    long AverageUnitsPerSecond = 0)
{
    /// <summary>Whether the job counts as work in progress: it has not failed and is neither a backup nor a shooting
    /// export.</summary>
    public bool IsWorkInProgress => Error is null
        && Kind is not (BackgroundJobKind.Backup or BackgroundJobKind.ShootingExport);
}

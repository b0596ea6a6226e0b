/*
 * Result records for Google Drive checks and backups, each deriving a convenience value from its
 * stored fields.
 */
using ZalviRel.Core.Storage.Transfer;

namespace ZalviRel.Core.Storage.GoogleDrive;

/// <summary>Ergebnis der Google-Drive-Prüfung inklusive ermittelter Kontoquote.</summary>
public sealed record GoogleDriveCheck(bool Success, string Message, string? Account = null,
    long? QuotaBytes = null, long? UsedBytes = null)
{
    /// <summary>
    /// Null unless both numbers are known; clamped at zero, so quota 100 and used 120 gives 0.
    /// </summary>
    public long? FreeBytes => QuotaBytes != null && UsedBytes != null
        ? Math.Max(0, QuotaBytes.Value - UsedBytes.Value) : null;
}

/// <summary>Ergebnis der Google-Drive-Sicherung; Misserfolge bleiben pro Datei erhalten.</summary>
public sealed record GoogleDriveBackupResult(int Uploaded, int Skipped, IReadOnlyList<ShootingTransferFailure> Failed,
    long TransferredBytes, bool Cancelled)
{
    /// <summary>
    /// Skipped files do not count against success; only cancellation or any per-file failure does.
    /// </summary>
    public bool Succeeded => !Cancelled && Failed.Count == 0;
}

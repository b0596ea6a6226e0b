using ZalviRel.Core.Storage.GoogleDrive;
using ZalviRel.Core.Storage.Transfer;

namespace ZalviRel.Interfaces.Storage.GoogleDrive;

/// <summary>
/// Backs up shootings to Drive and reports progress with the same type that remote transfers use.
/// </summary>
public interface IGoogleDriveBackupService
{
    /// <summary>Backs up one shooting's content within the given scope.</summary>
    Task<GoogleDriveBackupResult> BackupShootingAsync(Guid shootingId, GoogleDriveBackupScope scope, IProgress<ShootingTransferProgress>? progress = null, CancellationToken cancellationToken = default);
}

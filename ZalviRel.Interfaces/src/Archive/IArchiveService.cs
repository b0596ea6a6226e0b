using ZalviRel.Core.Archive;
using ZalviRel.Core.Editing;

namespace ZalviRel.Interfaces.Archive;

/// <summary>
/// Puts a shooting's originals onto archive media — the step after editing ends
/// — and releases its own storage copies once there are two of them.
/// </summary>
public interface IArchiveService
{
    /// <summary>
    /// Copies the shooting's whole archival payload — its original folder, with the catalogue's working copy superseding
    /// that folder's catalogue — to the given archive drive, verifying every file by SHA-256
    /// against the asset record, then making the copies durable before telling the host they
    /// exist. Resumable: files already present with the right hash are skipped. Catalogue-current proof and
    /// full readback occur before any storage purge receives authority.
    /// </summary>
    Task<ArchiveResult> BackUpShootingAsync(
        Guid shootingId,
        Guid targetId,
        IProgress<WorkingMoveProgress> progress = null,
        CancellationToken cancellationToken = default);
}

using ZalviRel.Core.Storage;
using ZalviRel.Core.Storage.Transfer;

namespace ZalviRel.Interfaces.Storage;

/// <summary>
/// Local working copy per shooting after ingestion — the machine moves
/// a whole shooting out and pulls it back as one transfer on its contracts.
/// </summary>
public interface ILocalCopyService
{
    /// <summary>
    /// Copies a closed, uploaded shooting from its catalogized source to the machine and removes the
    /// local copy only after the machine verifies every file. Refused while the shooting is open,
    /// not yet uploaded, or already archived.
    /// </summary>
    Task<LocalCopyReleaseResult> ReleaseAsync(Guid shootingId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The editing variant of <see cref="ReleaseAsync"/> — an open shooting may be pushed. The transfer
    /// sends the files the machine does not hold under the same contract as archiving, verified.
    /// </summary>
    /// <param name="shootingId">The shooting to push.</param>
    /// <param name="assetIds">
    /// Optional — when non-empty, only these assets' files are pushed instead of every
    /// local asset of the shooting. Empty means the whole shooting.
    /// </param>
    /// <remarks>
    /// Nothing local is removed and no storage location changes.
    /// </remarks>
    /// <returns>
    /// <see cref="LocalCopyReleaseResult.Uploaded"/>
    /// counts pushed files — zero when nothing was pending.
    /// </returns>
    Task<LocalCopyReleaseResult> ReleaseWhileEditingAsync(
        Guid shootingId,
        IReadOnlyCollection<Guid> assetIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// "Bring the files back from the archive":
    /// stream the shooting's machine-held
    /// files to their host folders, verify each hash, switch the rows to local.
    /// </summary>
    /// <param name="includeArchived">
    /// Admin per-shooting choice — also download assets that were archived
    /// away from the archive (object-store media and host archive copies).
    /// </param>
    /// <remarks>
    /// Progress is reported per file through <paramref name="progress"/>.
    /// </remarks>
    /// <returns>
    /// Counts plus any messages to show before the screen switches to the
    /// host copies.
    /// </returns>
    Task<ShootingTransferResult> RestoreAsync(
        Guid shootingId,
        bool includeArchived = false,
        IProgress<ShootingTransferProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

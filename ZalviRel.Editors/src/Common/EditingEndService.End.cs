using ZalviRel.Core.Configuration;
using ZalviRel.Core.Editing;
using ZalviRel.Core.Editing.Resolve;
using ZalviRel.Editors.Lightroom.Catalogs;

namespace ZalviRel.Editors.Common;

public sealed partial class EditingEndService
{
    /// <summary>
    /// Ends the editing of a shooting whose lock this seat holds, or whose holder has gone silent:
    /// Capture One's working copies go home, the pending Lightroom removals are put to the
    /// photographer, the Lightroom catalog and the Resolve project are backed up with Resolve's
    /// marks taken first, the lock is lifted and, when automatic release is on, the originals of
    /// this device are released. A step that fails is reported in the result or logged; it never
    /// keeps the lock.
    /// </summary>
    public async Task<EditingEndResult> EndEditingAsync(Guid shootingId, Guid owner,
        IProgress<WorkingMoveProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var shooting = await _shootings.GetByIdAsync(shootingId, cancellationToken);
        if (shooting is null)
            return new(EditingEndStatus.NotFound);
        if (shooting.EditingLockOwner is not { } holder)
            return new(EditingEndStatus.NotEditing);
        if (EditingLockDefaults.IsHeldElsewhere(shooting, owner, HostIdentity.Id)
            && !EditingLockDefaults.IsExpired(shooting, DateTime.UtcNow))
            return new(EditingEndStatus.LockedByOther);

        await _captureOne.MoveBackToLibraryAsync(shootingId, progress, cancellationToken);
        _removals?.RequestDecision(shootingId);
        if (_lightroom is not null)
            await _lightroom.StopAiKeywordsAsync(shootingId, cancellationToken);

        bool? catalogBackedUp = null;
        if (_catalogBackup is not null)
        {
            try
            {
                catalogBackedUp = await _catalogBackup.BackUpNowAsync(shootingId, cancellationToken) switch
                {
                    LightroomCatalogBackupOutcome.BackedUp or LightroomCatalogBackupOutcome.UpToDate => true,
                    LightroomCatalogBackupOutcome.NoManifest or LightroomCatalogBackupOutcome.Skipped => null,
                    _ => false,
                };
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                LogCatalogBackupFailed(_logger, shootingId, exception);
                catalogBackedUp = false;
            }
        }

        bool? projectBackedUp = null;
        DateTime? projectBackedUpAt = null;
        if (_resolve is not null)
        {
            try
            {
                await _resolve.SyncMarksAsync(shootingId, cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                LogMarksFailed(_logger, shootingId, exception);
            }

            try
            {
                projectBackedUp = (await _resolve.BackUpProjectAsync(shootingId, cancellationToken)).Status switch
                {
                    DaVinciResolveExportStatus.Exported or DaVinciResolveExportStatus.UpToDate => true,
                    DaVinciResolveExportStatus.NoAssets => null,
                    _ => false,
                };
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                LogProjectBackupFailed(_logger, shootingId, exception);
                projectBackedUp = false;
            }

            // The warning names when the project last went up.
            if (projectBackedUp == false)
            {
                try
                {
                    projectBackedUpAt = (await _shootings.GetByIdAsync(shootingId, cancellationToken))?.ResolveBackedUpAt;
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    LogProjectBackupStampUnreadable(_logger, shootingId, exception);
                }
            }
        }

        await _shootings.ReleaseEditingLockAsync(shootingId, holder, CancellationToken.None);

        int? released = null;
        if (_copies is not null
            && EditingDefaults.IsAutoReleaseEnabled(await _settings.GetValueAsync("AutoReleaseAfterEditing", cancellationToken)))
        {
            try
            {
                released = (await _copies.ReleaseAsync(shootingId, cancellationToken)).FilesDeleted;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                LogAutoReleaseFailed(_logger, shootingId, exception);
            }
        }

        return new(EditingEndStatus.Ended, released, catalogBackedUp, shooting.LightroomBackedUpAt,
            projectBackedUp, projectBackedUpAt);
    }
}

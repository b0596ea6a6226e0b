using ZalviRel.Core.Ingest.Folders;

namespace ZalviRel.Interfaces.Ingest;

/// <summary>
/// Moves shooting folders so each sits where its shooting's settings say it belongs.
/// Outside an open turn (the host tool is a record
/// editor, the loop never runs) and always one at a time — a suspect carries request
/// unfinished.
/// </summary>
public interface IShootingFolderService
{
    /// <summary>
    /// Moves one shooting folder to the place its settings name now, returning what was done.
    /// </summary>
    Task<ShootingFolderMoveResult> MoveToCurrentNameAsync(
        Guid shootingId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Plans every shooting folder once and executes that same plan when nothing conflicts at
    /// plan time. JSON request records were removed in v0.27.6; this is now a per-shooting
    /// convenience loop, never an atomic batch or durable queue.
    /// </summary>
    Task<ShootingFolderBatchResult> MoveManyToCurrentNamesAsync(
        Guid? clientId = default, Guid? projectId = default,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The inverse of the shooting-folder move: relocates the given assets' files so each sits
    /// where its shooting's settings say it belongs. Only
    /// the folders change — the records keep their shooting_id and their raw file names. Outside
    /// an open turn, like every other record write (the editing guard is split per record).
    /// </summary>
    Task<AssetMoveResult> MoveAssetsToShootingAsync(
        IReadOnlyCollection<Guid> assetIds, Guid shootingId,
        bool moveFiles = true,
        IProgress<AssetMoveProgress> progress = null,
        CancellationToken cancellationToken = default);
}

using ZalviRel.Core.Ingest.Folders;

namespace ZalviRel.Interfaces.Ingest;

/// <summary>
/// The single owner of the one asset move this application allows at a time.
/// <see cref="Current" /> is the live, then terminal,
/// progress line; <see cref="Changed" /> fires on each advance and each terminal state
/// on whatever thread produced it — a consumer marshals to its own dispatcher thread.
/// </summary>
public interface IAssetMoveRunner
{
    /// <summary>The move's progress line, or <see cref="AssetMoveProgress.None" /> when nothing has run.</summary>
    AssetMoveProgress Current {get;}

    /// <summary>The finished move's result, or <see langword="null" /> when none has ended.</summary>
    AssetMoveResult LastResult {get;}

    /// <summary>The shooting the last move targeted, or <see langword="null" /> before any move ran.</summary>
    Guid? LastShootingId {get;}

    /// <summary>
    /// Raised after every progress update and once on each terminal state. The event thread is
    /// whichever thread produced the change — never assume a UI thread.
    /// </summary>
    event Action Changed;

    /// <summary>
    /// Begins moving the given assets to the shooting when no move is running. Selection,
    /// shooting and folder validity are checked synchronously, before the move begins —
    /// a refusal says which, and nothing moves.
    /// </summary>
    /// <param name="shootingTitle">The target shooting's human title, echoed into the result for the summary.</param>
    bool TryStart(IReadOnlyCollection<Guid> assetIds, Guid shootingId, string shootingTitle);

    /// <summary>Asks a running move to stop between assets. Nothing already finished is rolled back.</summary>
    void Cancel();
}

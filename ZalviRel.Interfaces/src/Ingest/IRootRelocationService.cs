using ZalviRel.Core.Editing;
using ZalviRel.Core.Ingest.Relocation;

namespace ZalviRel.Interfaces.Ingest;

/// <summary>
/// Moves or copies every record beneath one storage root to another: folders named by
/// their records' paths — never guessed back from layout rules — and every referenced file on
/// disk, at the new paths the records already name only after every target is verified. Only a
/// materialized working state whose Lightroom catalog is closed and whose Resolve state, or its
/// established proof of absence, is durably recorded when local media changed may move;
/// Resolve's media pool is never rewritten.
/// Archive and settled storage have no product BugBear route, so no exception here.
/// </summary>
public interface IRootRelocationService
{
    /// <summary>What a move would do, read from the records alone — the dry run the move itself also performs first.</summary>
    Task<RootRelocationPlan> PlanAsync(
        RootKind kind, string targetRoot, CancellationToken cancellationToken = default);

    /// <summary>
    /// Performs the move. Records first (so an interruption leaves records and disk consistent
    /// toward the new root); originals that were already settled under the old root are released
    /// only after their catalogued old copies have been removed.
    /// </summary>
    Task<RootRelocationResult> MoveAsync(
        RootKind kind, string targetRoot, IProgress<WorkingMoveProgress> progress = null,
        CancellationToken cancellationToken = default);
}

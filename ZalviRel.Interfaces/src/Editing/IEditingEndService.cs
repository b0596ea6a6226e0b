using ZalviRel.Core.Editing;

namespace ZalviRel.Interfaces.Editing;

/// <summary>Moves a shooting's originals back to storage when its turn ends.</summary>
public interface IEditingEndService
{
    /// <summary>
    /// Confirms the Lightroom catalog is closed, then accepts each working file's exact previously acknowledged
    /// remote-write decision — each file's in-place upload proof accompanies its own write.
    /// </summary>
    Task<EditingEndResult> EndEditingAsync(
        Guid shootingId, Guid owner, IProgress<WorkingMoveProgress> progress = null, CancellationToken cancellationToken = default);
}

using ZalviRel.Core.Media.Checks;

namespace ZalviRel.Interfaces.Media;

/// <summary>
/// The single owner of the editor-local read-only storage/catalogue verification Tool;
/// source, working, Lightroom-renders, mirror and delivery storage roots are never writable.
/// Writes are confined to that client's VerificationEvidenceRoot, which is never a root.
/// </summary>
public interface IShootingCheckRunner
{
    /// <summary>The shooting being checked, or <see langword="null" /> when idle.</summary>
    Guid? ShootingId {get;}

    /// <summary>The shooting's progress line, or <see cref="ShootingCheckProgress.None" /> before a run.</summary>
    ShootingCheckProgress Current {get;}

    /// <summary>The finished shooting's result, or <see langword="null" /> when none has ended.</summary>
    ShootingCheckResult LastResult {get;}

    /// <summary>The shooting the last run checked, or <see langword="null" /> before any check.</summary>
    Guid? LastShootingId {get;}

    /// <summary>
    /// Raised after every progress advance and on the terminal state, on whatever thread produced
    /// it — a consumer marshals to its own dispatcher.
    /// </summary>
    event Action Changed;

    /// <summary>Begins a check when none is running.</summary>
    bool TryStart(Guid shootingId, string shootingTitle);

    /// <summary>Requests cancellation; the run stops at its next point and withdraws what it wrote.</summary>
    void Cancel();
}

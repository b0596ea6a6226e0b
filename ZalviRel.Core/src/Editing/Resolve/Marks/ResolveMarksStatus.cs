namespace ZalviRel.Core.Editing.Resolve.Marks;

/// <summary>
/// Result of syncing pick marks with the open Resolve project.
/// </summary>
public enum ResolveMarksStatus
{
    /// <summary>
    /// Marks agree on both sides.
    /// </summary>
    Synced,

    /// <summary>No Resolve Project open — the agreement is not ours to move.</summary>
    NotOpen,

    /// <summary>Nothing is seeded beyond Unmarked over what is open: no
    /// division can be recorded without tearing Needs Work out of Picks
    /// and Rejects, which the surface refuses to move.</summary>
    NotSeeded,

    /// <summary>
    /// Resolve is not running.
    /// </summary>
    NotRunning,
    ScriptingUnavailable,

    /// <summary>Nothing handed this Resolve (the Media Pool is empty).</summary>
    NoAssets,

    /// <summary>
    /// The bridge returned an error.
    /// </summary>
    BridgeError
}

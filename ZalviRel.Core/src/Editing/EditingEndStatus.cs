namespace ZalviRel.Core.Editing;

/// <summary>
/// Result of ending an editing lock on a shooting.
/// </summary>
public enum EditingEndStatus
{
    /// <summary>The lock is gone.</summary>
    Ended,

    /// <summary>
    /// The shooting does not exist.
    /// </summary>
    NotFound,

    /// <summary>Nothing holds the lock — already ended.</summary>
    NotEditing,

    /// <summary>Another host holds it and is alive — not this seat's to end.</summary>
    LockedByOther
}

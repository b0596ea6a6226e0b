using ZalviRel.Core.Enums.Materials;

namespace ZalviRel.Core.Materials;

/// <summary>
/// Result of adding a file to the materials library.
/// </summary>
public enum MaterialAddStatus
{
    Added,

    /// <summary>The file was already in the library: a soft-deleted row is
    /// restored instead of duplicated.</summary>
    Restored,

    /// <summary>
    /// The file is already an active material; nothing changed.
    /// </summary>
    AlreadyThere,

    /// <summary>The extension is not a kind's format.</summary>
    WrongKind,

    /// <summary>No remote storage is reachable for a new upload.</summary>
    NoCloud,
    /// <summary>
    /// An unexpected error; nothing was added.
    /// </summary>
    Failed
}

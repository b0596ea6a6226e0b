namespace ZalviRel.Core.Editing.Lightroom.Results;

/// <summary>
/// Result of writing the describing keyword to a photo in Lightroom.
/// </summary>
public enum LightroomAiKeywordsStatus
{
    /// <summary>The describing keyword was just set (or would be).</summary>
    Written,

    /// <summary>The current description is already in place.</summary>
    UpToDate,

    /// <summary>
    /// The asset or shooting does not exist.
    /// </summary>
    NotFound,

    /// <summary>
    /// No plugin connection is open.
    /// </summary>
    NotConnected,

    /// <summary>No signature within the staleness window — Lightroom is
    /// closed, or open without the plugin.</summary>
    Outdated,

    /// <summary>The template arm came held on its timeout — Lightroom was
    /// catalog-busy.</summary>
    Locked,

    /// <summary>The arm could not be matched to the single open catalog.</summary>
    WrongCatalog,

    /// <summary>Target not fully backed up, but a Lightroom holds the catalog:
    /// the connection is gone and its unsaved edits would end up on disk past
    /// the cancellation.</summary>
    NotInLightroom,

    /// <summary>
    /// An unexpected error; nothing is known to have been written.
    /// </summary>
    Failed,
    Ok,
    NoCatalog,
    LightroomRunning,
    Error,
}

namespace ZalviRel.Core.Editing.Lightroom.Results;

/// <summary>
/// Result of starting a Looks render in Lightroom.
/// </summary>
public enum LightroomLooksStatus
{
    /// <summary>Rendering in Lightroom — the shooting's sizes derive here.</summary>
    Rendering,

    /// <summary>The shooting has no assets to render.</summary>
    NothingToRender,

    /// <summary>
    /// Lightroom has a different catalog open than this shooting's.
    /// </summary>
    OtherCatalogOpen,

    /// <summary>Lightroom holds the catalog, but the template arm could not
    /// finish — it is catalog-busy, its timeouts line already holds the
    /// detail. No assets imported: retryable like any catalog-busy refusal.</summary>
    LockedElsewhere,

    /// <summary>
    /// No catalog template exists to import the shooting into.
    /// </summary>
    NoTemplate,

    /// <summary>No plugin behind the door: disconnected, or the host's
    /// signature is gone.</summary>
    NotInstalled,

    /// <summary>
    /// The installed plugin is older than this software expects.
    /// </summary>
    PluginOutdated,

    /// <summary>The host keeps a signature file but no live process for it:
    /// Lightroom was closed with an import pending — start Lightroom and
    /// the same door completes the sweep.</summary>
    DidNotStart,

    /// <summary>
    /// The shooting does not exist.
    /// </summary>
    NotFound,

    /// <summary>
    /// An unexpected error while starting the render.
    /// </summary>
    Failed,
    Ok,
    LightroomRunning,
    MissingPhotos,
    Error,
}

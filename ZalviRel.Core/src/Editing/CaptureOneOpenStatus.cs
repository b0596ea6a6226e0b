namespace ZalviRel.Core.Editing;

/// <summary>
/// Result of handing a shooting's originals to Capture One.
/// </summary>
public enum CaptureOneOpenStatus
{
    /// <summary>Capture One launched with the asset list.</summary>
    Opened,

    /// <summary>Capture One did not start.</summary>
    LaunchFailed,

    /// <summary>No originals on this host — nothing to edit.</summary>
    NoAssets,

    /// <summary>No converted origin template exists for this shooting: the
    /// offload that marks an original Synced has not run. Refuses rather
    /// than opening Capture One against RAW again.</summary>
    TemplateMissing
}

namespace ZalviRel.Editors.Lightroom.Catalogs;

/// <summary>
/// The outcome of a single catalog backup request.
/// </summary>
public enum LightroomCatalogBackupOutcome
{
    /// <summary>Verified and recorded.</summary>
    BackedUp,
    /// <summary>No change since the last backup; nothing to write.</summary>
    UpToDate,
    /// <summary>The catalog is locked by another process.</summary>
    LockedElsewhere,
    /// <summary>The backup was skipped.</summary>
    Skipped,
    /// <summary>Nothing is linked yet.</summary>
    NoManifest,
    /// <summary>Something went wrong.</summary>
    Failed,
}

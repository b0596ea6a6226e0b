/*
 * Vocabulary for keeping a Lightroom catalog in step with the cloud: push outcomes, the restore
 * policy a caller chooses, and restore outcomes.
 */
namespace ZalviRel.Core.Storage.LightroomCatalog;

public enum LightroomCatalogPushStatus
{
    Pushed,
    NoManifest,
    NotConfigured,
    Failed,
    Conflict,
    Uploaded,
    UpToDate,
    Stale,
}

public enum LightroomCatalogRestoreMode
{
    OnlyIfMissing,
    TakeCloud,
    KeepLocal,
    UseWhatIsThere,
}

public enum LightroomCatalogRestoreStatus
{
    NotInCloud,
    UpToDate,
    Restored,
    Differs,
    KeptLocal,
    Open,
    NoCloudCatalog,
    LocalChanged,
    Failed,
}

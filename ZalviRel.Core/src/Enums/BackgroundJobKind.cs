namespace ZalviRel.Core.Enums;

// What a background job does. StartupRecovery closes any job still
// marked Running after a prior crash — that instance died before it
// could mark itself Failed.
public enum BackgroundJobKind
{
    /// <summary>
    /// Values are stored with job rows, so do not reorder; append new kinds at the end.
    /// </summary>
    Backup,
    Analysis,
    MediaPublish,
    LocalRestore,
    Stocktake,
    InboxAdopt,
    RootRelocation,
    DiskBackup,
    Import,
    Transfer,
    Archive,
    Check,
    AssetMove,
    LocalRelease,
    BackupCheck,
    MetadataBackfill,
    OfflineCopy,
    ResolveProxies,
    ResolveRender,
    ShootingExport,
}

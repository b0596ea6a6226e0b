using ZalviRel.Core.Enums;
using ZalviRel.UI.Localization;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Services.Jobs;

/// <summary>
/// Turns the indicator's semantic values into words.
/// </summary>
public static class BackgroundJobLabels
{
    /// <summary>The kind of work, for the row's name.</summary>
    public static string Kind(IStringLocalizer<Strings> strings, BackgroundJobKind kind) => kind switch
    {
        BackgroundJobKind.Backup => strings["Activity_KindBackup"],
        BackgroundJobKind.Analysis => strings["Activity_KindAnalysis"],
        BackgroundJobKind.MediaPublish => strings["Activity_KindMediaPublish"],
        BackgroundJobKind.LocalRestore => strings["Activity_KindLocalRestore"],
        BackgroundJobKind.Stocktake => strings["Activity_KindStocktake"],
        BackgroundJobKind.Import => strings["Activity_KindImport"],
        BackgroundJobKind.Transfer => strings["Activity_KindTransfer"],
        // "Backing up" for this job is the screen's own named workflow, which is exactly why a
        // separate word was added instead of reusing it.
        BackgroundJobKind.Archive => strings["Activity_KindArchive"],
        BackgroundJobKind.Check => strings["Activity_KindCheck"],
        BackgroundJobKind.AssetMove => strings["Activity_KindAssetMove"],
        BackgroundJobKind.LocalRelease => strings["Activity_KindLocalRelease"],
        BackgroundJobKind.BackupCheck => strings["Activity_KindBackupCheck"],
        BackgroundJobKind.MetadataBackfill => strings["Activity_KindMetadataBackfill"],
        BackgroundJobKind.OfflineCopy => strings["Activity_KindOfflineCopy"],
        BackgroundJobKind.ResolveProxies => strings["Activity_KindResolveProxies"],
        BackgroundJobKind.ResolveRender => strings["Activity_KindResolveRender"],
        _ => kind.ToString(),
    };

    /// <summary>
    /// A code, from the service or from the UI's own catalogue, to the sentence shown next to the
    /// job. A code that is not recognised is shown as-is rather than hidden, so a message added to
    /// one side and not translated is a visible English string instead of a blank row.
    /// </summary>
    public static string Error(IStringLocalizer<Strings> strings, string code) => code switch
    {
        "backup.failed" => strings["Activity_ErrorBackupFailed"],
        "backup.no_target" => strings["Activity_ErrorBackupNoTarget"],
        "backup.incomplete" => strings["Activity_ErrorBackupIncomplete"],
        "mediapublish.failed" => strings["Activity_ErrorMediaPublishFailed"],
        "localrestore.incomplete" => strings["Activity_ErrorLocalRestoreIncomplete"],
        "stocktake.failed" => strings["Activity_ErrorStocktakeFailed"],
        "inbox.adopt_incomplete" => strings["Activity_ErrorInboxAdoptIncomplete"],
        "relocation.incomplete" => strings["Activity_ErrorRelocationIncomplete"],
        "relocation.failed" => strings["Activity_ErrorRelocationFailed"],
        "diskbackup.incomplete" => strings["Activity_ErrorDiskBackupIncomplete"],
        "diskbackup.failed" => strings["Activity_ErrorDiskBackupFailed"],
        "archive.incomplete" => strings["Activity_ErrorArchiveIncomplete"],
        "check.findings" => strings["Activity_ErrorCheckFindings"],
        "check.failed" => strings["Activity_ErrorCheckFailed"],
        "assetmove.failed" => strings["Activity_ErrorAssetMoveFailed"],
        "assetmove.incomplete" => strings["Activity_ErrorAssetMoveIncomplete"],
        "localrelease.incomplete" => strings["Activity_ErrorLocalReleaseIncomplete"],
        "import.failed" => strings["Activity_ErrorImportFailed"],
        "proxies.incomplete" => strings["Activity_ErrorProxiesIncomplete"],
        "render.resolve_not_started" => strings["Activity_ErrorRenderResolveNotStarted"],
        "render.originals_missing" => strings["Activity_ErrorRenderOriginalsMissing"],
        "render.project_unavailable" => strings["Activity_ErrorRenderProjectUnavailable"],
        "render.timeline_missing" => strings["Activity_ErrorRenderTimelineMissing"],
        "render.preset_missing" => strings["Activity_ErrorRenderPresetMissing"],
        "render.failed" => strings["Activity_ErrorRenderFailed"],
        "render.upload_incomplete" => strings["Activity_ErrorRenderUploadIncomplete"],
        _ => code,
    };
}

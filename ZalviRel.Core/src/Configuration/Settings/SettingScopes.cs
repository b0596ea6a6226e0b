namespace ZalviRel.Core.Configuration.Settings;

/// <summary>
///     Which store may govern each of the catalog's known settings keys.
/// </summary>
/// <remarks>
///     <para>
///         One place, read by both sides — the descriptor tables of the settings pages that decide where their
///         writes land, and the catalog's own notion of that decision — so the two cannot drift apart. A key not
///         listed is <see cref="SettingScope.Catalog"/>: a setting written before this partition existed keeps the
///         behavior it has always had.
///     </para>
///     <para>
///         Every known key is listed: a key this table misses is exactly the one whose scope is decided by habit
///         rather than by a line somewhere.
///     </para>
/// </remarks>
public static class SettingScopes
{
    /// <summary>
    /// Ordinal comparer: a key differing only in case is unlisted and falls to catalog scope.
    /// NamesAPath marks the keys whose values are paths on this machine's file system; LibraryRoots
    /// is listed as not naming one.
    /// </summary>
    private static readonly Dictionary<string, (SettingScope Scope, bool NamesAPath)> Known =
        new(StringComparer.Ordinal)
        {
            ["ServerBaseUrl"] = (SettingScope.Machine, false),
            ["ServerApiToken"] = (SettingScope.Machine, false),
            ["LibraryRoot"] = (SettingScope.Machine, true),
            ["LibraryRoots"] = (SettingScope.Machine, false),
            ["WorkingRoot"] = (SettingScope.Machine, true),
            ["BackupRoot"] = (SettingScope.Machine, true),
            ["FfmpegPath"] = (SettingScope.Machine, true),
            ["ResolvePythonPath"] = (SettingScope.Machine, true),
            ["ResolveScriptingApiPath"] = (SettingScope.Machine, true),
            ["PhotoEditor"] = (SettingScope.Machine, false),
            ["AutoReleaseAfterEditing"] = (SettingScope.Machine, false),
            ["LightroomTemplateFormat"] = (SettingScope.Machine, false),
            ["LightroomTemplateLightroomVersion"] = (SettingScope.Machine, false),
            ["LightroomTemplateOutdated"] = (SettingScope.Machine, false),
            ["LightroomLooksQueue"] = (SettingScope.Machine, false),
            ["ResolveProjectsQueue"] = (SettingScope.Machine, false),
            ["ResolveProxiesQueue"] = (SettingScope.Machine, false),
            ["Theme"] = (SettingScope.Machine, false),
            ["GalleryTileSize"] = (SettingScope.Machine, false),
            ["AnalysisMaxParallelism"] = (SettingScope.Machine, false),
            ["AnalysisAcceptRemoteWork"] = (SettingScope.Machine, false),
            ["DesktopRunInBackground"] = (SettingScope.Machine, false),
            ["SystemNotificationsEnabled"] = (SettingScope.Machine, false),
            ["MediaCacheMaxBytes"] = (SettingScope.Machine, false),
            ["LastFullBackupCatchUp"] = (SettingScope.Machine, false),
            ["DiskBackupTarget"] = (SettingScope.Machine, true),
            ["LastDiskBackup"] = (SettingScope.Machine, false),

            ["TrashRetentionDays"] = (SettingScope.Catalog, false),
            ["PortfolioStudioName"] = (SettingScope.Catalog, false),
            ["PortfolioLogoUrl"] = (SettingScope.Catalog, false),
            ["PortfolioAboutText"] = (SettingScope.Catalog, false),
            ["PortfolioWatermarkPath"] = (SettingScope.Catalog, false),
            ["NotificationEmail"] = (SettingScope.Catalog, false),
            ["PortfolioImprintAddress"] = (SettingScope.Catalog, false),
            ["PortfolioImprintContact"] = (SettingScope.Catalog, false),
            ["PortfolioImprintRepresentative"] = (SettingScope.Catalog, false),
            ["PortfolioImprintVatId"] = (SettingScope.Catalog, false),
            ["PortfolioPrivacyText"] = (SettingScope.Catalog, false),
            ["PublishingCreator"] = (SettingScope.Catalog, false),
            ["PublishingCopyright"] = (SettingScope.Catalog, false),
            ["PublishingContact"] = (SettingScope.Catalog, false),
            ["LibraryFileNamePattern"] = (SettingScope.Catalog, false),
            ["LibraryFolderPattern"] = (SettingScope.Catalog, false),
            ["AutoBackup"] = (SettingScope.Catalog, false),
            ["S3ServiceUrl"] = (SettingScope.Catalog, false),
            ["S3Region"] = (SettingScope.Catalog, false),
            ["S3Bucket"] = (SettingScope.Catalog, false),
            ["S3Prefix"] = (SettingScope.Catalog, false),
            ["S3ForcePathStyle"] = (SettingScope.Catalog, false),
            ["S3AccessKeyId"] = (SettingScope.Server, false),
            ["S3SecretAccessKey"] = (SettingScope.Server, false),

            ["GoogleDriveClientId"] = (SettingScope.Catalog, false),
            ["GoogleDriveAccount"] = (SettingScope.Catalog, false),
            ["GoogleDriveRootFolderId"] = (SettingScope.Catalog, false),
            ["GoogleDriveClientSecret"] = (SettingScope.Server, false),
            ["GoogleDriveRefreshToken"] = (SettingScope.Server, false),
        };

    /// <summary>Every settings key this build knows, sorted.</summary>
    public static readonly IReadOnlyList<string> KnownKeys = [.. Known.Keys.OrderBy(key => key, StringComparer.Ordinal)];

    /// <summary>The scope governing <paramref name="key"/>; <see cref="SettingScope.Catalog"/> for an unlisted key.</summary>
    public static SettingScope Of(string key) =>
        Known.TryGetValue(key, out var entry) ? entry.Scope : SettingScope.Catalog;

    /// <summary>
    ///     Whether the key holds a path on this machine's file system.
    /// </summary>
    public static bool NamesAPath(string key) =>
        Known.TryGetValue(key, out var entry) && entry.NamesAPath;
}

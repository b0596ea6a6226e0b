/*
 * Holds the fixed Google Drive conventions: setting keys, endpoints, scope, upload sizes and
 * property names, plus helpers that turn a shooting date and title into a folder name without path
 * separators or control characters, and escape text for single-quoted query literals.
 */
namespace ZalviRel.Core.Storage.GoogleDrive;

/// <summary>Reine Google-Drive-Konventionen.</summary>
public static class GoogleDriveDefaults
{
    public const string ClientIdSettingKey = "GoogleDriveClientId";
    public const string ClientSecretSettingKey = "GoogleDriveClientSecret";
    public const string RefreshTokenSettingKey = "GoogleDriveRefreshToken";
    public const string AccountSettingKey = "GoogleDriveAccount";
    public const string RootFolderIdSettingKey = "GoogleDriveRootFolderId";
    
    public const string DefaultRootFolderName = "ingest.studio";
    /// <summary>
    /// 256 * 1024 * 1024 = 268,435,456 bytes, kept as a long.
    /// </summary>
    public const long FreeSpaceReserveBytes = 256L * 1024 * 1024;
    public const string Scope = "https://www.googleapis.com/auth/drive.file";
    public const string AuthorizationEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
    public const string TokenEndpoint = "https://oauth2.googleapis.com/token";
    public const string ApiBaseUrl = "https://www.googleapis.com/drive/v3/";
    public const string ResumableUploadUrl = "https://www.googleapis.com/upload/drive/v3/files?uploadType=resumable";
    public const string FolderMimeType = "application/vnd.google-apps.folder";
    public const string ContentHashProperty = "zalviRelContentHash";
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes per upload chunk.
    /// </summary>
    public const int UploadChunkBytes = 8 * 1024 * 1024;
    public const int TokenRefreshMarginSeconds = 120;

    /// <summary>Erzeugt den Aufnahme-Ordnernamen aus Datum und Titel.</summary>
    public static string ShootingFolderName(DateTime? productionDate, string title)
    {
        var safeTitle = Sanitize(title);
        // With a date the name is the yyyy-MM-dd day, a space and the sanitized title; without one
        // it is only the sanitized title.
        return productionDate is { } date ? $"{date:yyyy-MM-dd} {safeTitle}".Trim() : safeTitle;
    }

    public static string Sanitize(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Slashes and backslashes become hyphens before control characters are dropped, so "a/b\c"
        // yields "a-b-c"; the result is then trimmed.
        var safe = new string(name.Select(character => character is '/' or '\\' ? '-' : character)
            .Where(character => !char.IsControl(character)).ToArray()).Trim();
        // An empty, blank or control-only name falls back to "Unbenannt", so the result is never
        // empty.
        return safe.Length == 0 ? "Unbenannt" : safe;
    }

    public static string EscapeQueryLiteral(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Backslashes are doubled before apostrophes are escaped; the reverse order would double
        // the backslash just added, e.g. O'Neil must become O\'Neil.
        return value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("'", "\\'", StringComparison.Ordinal);
    }
}

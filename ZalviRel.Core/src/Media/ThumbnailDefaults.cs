namespace ZalviRel.Core.Media;

/// <summary>
/// Shared defaults for the ffmpeg poster-frame thumbnail generator. The
/// Backend reads the executable path from the in-process setting store under
/// <see cref="FfmpegPathSettingKey"/>, falling back to a PATH-resolved
/// <c>ffmpeg</c>.
/// </summary>
public static class ThumbnailDefaults
{
    /// <summary>Setting key the UI Settings slice writes — keep the constant in sync with SettingsEndpoint.</summary>
    public const string FfmpegPathSettingKey = "FfmpegPath";

    /// <summary>Default long-edge size for generated thumbnails.</summary>
    public const int LongEdgePixels = 512;

    /// <summary>
    /// JPEG quality for thumbnails (1-100). 80 lands at ~25-40 KB per 512px
    /// frame; visually lossless on a retina-2x cell.
    /// </summary>
    public const int JpegQuality = 80;

    /// <summary>JPEG quality for the 720p viewport preview.</summary>
    public const int PreviewJpegQuality = 90;

    /// <summary>
    /// Default location of the on-disk cache, under
    /// <c>%LOCALAPPDATA%\ingest.studio</c> so it's trivially
    /// blow-away-able when the user wants to reclaim disk.
    /// </summary>
    public static string DefaultCacheRoot() => DefaultRoot("thumbnails");

    /// <summary>Default on-disk cache for 720p verify-viewport previews.</summary>
    public static string DefaultPreviewCacheRoot() => DefaultRoot("previews");

    /// <summary>
    /// Thumbnail and preview roots differ only in the leaf folder; the ingest.studio segment
    /// matches ProxyDefaults.DefaultCacheRoot.
    /// </summary>
    private static string DefaultRoot(string folder)
    {
        // LocalApplicationData resolves to %LOCALAPPDATA% on Windows and
        // ~/.local/share on Unix — both appropriate per-user cache roots.
        var local = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify);
        // Blank when no per-user data folder resolves; the app folder keeps the result absolute.
        if (string.IsNullOrWhiteSpace(local))
            local = AppContext.BaseDirectory;
        // For "previews" this gives %LOCALAPPDATA%\ingest.studio\previews on Windows; the
        // directory is not created here.
        return Path.Combine(local, "ingest.studio", folder);
    }
}

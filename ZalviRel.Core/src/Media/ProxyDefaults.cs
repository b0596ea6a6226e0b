namespace ZalviRel.Core.Media;

/// <summary>
/// Shared constants for proxy generation, the filmstrip strip, and the proxy
/// cache root. Lives in <see cref="ZalviRel.Core"/> so the Backend's HTTP
/// layer (ProxyEndpoint) and the ProxyService in the Media slice agree on a
/// single source of truth without a cross-reference between the two.
/// </summary>
public static class ProxyDefaults
{
    /// <summary>Max proxy height (downscale via -2:&lt;height&gt; keeps aspect).</summary>
    public const int ProxyHeight = 720;

    /// <summary>libx264 CRF — visually-lossless, ~30-45% of source bitrate.</summary>
    public const int ProxyCrf = 23;

    /// <summary>libx264 speed/quality preset.</summary>
    public const string ProxyPreset = "veryfast";

    /// <summary>Filmstrip frame count — fixed for aspect ratio stability.</summary>
    public const int FilmstripFrameCount = 80;

    /// <summary>Filmstrip strip height; each frame is scaled to -2:<see cref="FilmstripFrameHeight"/>.</summary>
    public const int FilmstripFrameHeight = 90;

    /// <summary>
    /// mjpeg <c>-q:v</c> value. Range is 2 (best) - 31 (worst); 6 keeps the strip
    /// at ~20-30 KB while staying readable in the 20px UI.
    /// </summary>
    public const int FilmstripJpegQuality = 6;

    /// <summary>Waveform PNG width — wide enough that a long timeline isn't blocky.</summary>
    public const int WaveformWidth = 2000;

    /// <summary>Waveform PNG height.</summary>
    public const int WaveformHeight = 160;

    /// <summary>
    /// Default location of the on-disk proxy cache, scoped per-user via
    /// <c>LocalApplicationData</c>. Both the Backend and the Media probe
    /// service resolve to the same directory without needing cross-project
    /// references.
    /// </summary>
    public static string DefaultCacheRoot()
    {
        // DoNotVerify returns the path without checking that the folder exists, and nothing here
        // creates it.
        var local = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify);
        // A blank path would make Path.Combine return a path relative to the working directory;
        // the app folder keeps the cache rooted.
        if (string.IsNullOrWhiteSpace(local))
            local = AppContext.BaseDirectory;
        // Shares the ingest.studio parent with the thumbnail and preview caches, so proxies sit
        // beside thumbnails and previews.
        return Path.Combine(local, "ingest.studio", "proxies");
    }
}

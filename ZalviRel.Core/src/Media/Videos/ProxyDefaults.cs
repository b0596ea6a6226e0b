/*
 * Fixed encoding and size settings for proxy videos, filmstrip frames and waveform images, plus
 * the default proxy cache folder, which is "proxies" under the application's data directory.
 */
using System.IO;
using ZalviRel.Core.Configuration;

namespace ZalviRel.Core.Media.Videos;

public static class ProxyDefaults
{
    public const int ProxyHeight = 720;

    public const int ProxyCrf = 23;

    public const string ProxyPreset = "veryfast";

    public const int FilmstripFrameCount = 80;

    public const int FilmstripFrameHeight = 90;

    public const int FilmstripJpegQuality = 6;

    public const int WaveformWidth = 2000;

    public const int WaveformHeight = 160;

    public static string DefaultCacheRoot() =>
        Path.Combine(AppDirectories.DataDirectory, "proxies");
}

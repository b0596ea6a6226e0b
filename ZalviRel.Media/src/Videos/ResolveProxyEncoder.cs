using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;

namespace ZalviRel.Media.Videos;

public sealed class ResolveProxyEncoder : IResolveProxyEncoder
{
    // A floor for short clips plus an allowance that grows with footage size.
    private static readonly TimeSpan BaseTimeout = TimeSpan.FromMinutes(30);
    /// <summary>
    /// One extra minute is allowed per whole GiB, so a 5.5 GiB source gets 30 + 5 = 35 minutes
    /// because the division truncates.
    /// </summary>
    private const long BytesPerTimeoutMinute = 1024 * 1024 * 1024;

    private ISettingsRepository settings;

    public ResolveProxyEncoder(ISettingsRepository settings)
    {
        this.settings = settings;
    }

    public async Task<bool> EncodeAsync(
        string sourcePath, string proxyPath,
        CancellationToken cancellationToken = default)
    {
        var ffmpegPath = await FfmpegTools.ResolveFfmpegPathAsync(settings, cancellationToken);

        Directory.CreateDirectory(Path.GetDirectoryName(proxyPath)!);
        // The name is fixed per proxy, so two concurrent encodes of the same proxy would share
        // this file.
        var partPath = proxyPath + ".ingestpart";
        try
        {
            // Source size only adds headroom.
            var sourceLength = new FileInfo(sourcePath).Length;
            var timeout = BaseTimeout
                + TimeSpan.FromMinutes(sourceLength / BytesPerTimeoutMinute);
            if (!await FfmpegTools.RunAsync(
                    ffmpegPath, Arguments(sourcePath, partPath),
                    timeout, cancellationToken) || !File.Exists(partPath))
            {
                return false;
            }

            // Overwrite replaces any earlier proxy, so a re-encode always ends with the newest
            // output.
            File.Move(partPath, proxyPath, overwrite: true);
            return true;
        }
        catch (IOException)
        {
            // This also covers a missing source file, because FileNotFoundException is an
            // IOException.
            return false;
        }
        finally
        {
            if (File.Exists(partPath))
            {
                // The partial file is removed after a failed or timed-out encode, so a truncated
                // proxy is never left behind.
                File.Delete(partPath);
            }
        }
    }

    // Halves the raster: the proxy exists to scrub, not to review, so a smaller proxy is a
    // cheaper encode.
    //
    // Every stream is mapped explicitly rather than relying on ffmpeg's automatic stream
    // selection. Subtitle and data tracks are dropped.
    private static IEnumerable<string> Arguments(string sourcePath, string outputPath) =>
    [
        "-y", "-loglevel", "error",
        "-i", sourcePath,
        "-map", "0:v:0",
        "-map", "0:a?",
        "-vf", "scale=trunc(iw/4)*2:trunc(ih/4)*2",
        "-c:v", "libx264", "-preset", "veryfast", "-crf", "23", "-pix_fmt", "yuv420p",
        "-c:a", "aac", "-b:a", "128k",
        "-map_metadata", "0",
        "-f", "mov", outputPath
    ];
}

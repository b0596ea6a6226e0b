using ZalviRel.Core.Media;
using ZalviRel.Core.Enums.Media;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Media.Videos;
using ZalviRel.Core.Models;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Archive;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Text.Json;

namespace ZalviRel.Media.Videos;

internal static class VideoSplitter
{
    /// <summary>
    /// Each cut is limited to 10 minutes by this timeout.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The method returns true only when ffmpeg reports success and the output file exists.
    /// </summary>
    internal static async Task<bool> TryCutAsync(string ffmpegPath, string sourcePath, double startSeconds,
        double durationSeconds, string outputPath, CancellationToken cancellationToken)
    {
        // '-ss' before '-i' seeks to a keyframe; the segment is already snapped, so the derivation
        // records exactly what was cut. '-c copy' keeps the original streams; '-map 0' keeps every
        // stream, subtitles included.
        var arguments = new List<string>
        {
            "-y", "-loglevel", "error",
            "-ss", Format(startSeconds),
            "-i", sourcePath,
            "-t", Format(durationSeconds),
            "-map", "0",
            "-c", "copy",
            "-avoid_negative_ts", "make_zero",
            outputPath,
        };
        var cut = await FfmpegTools.RunAsync(ffmpegPath, arguments, Timeout, cancellationToken);
        return cut && File.Exists(outputPath);
    }

    /// <summary>
    /// The invariant culture keeps the decimal point a '.', and values are written with up to six
    /// decimal places, so 1.5 is written as "1.5".
    /// </summary>
    private static string Format(double seconds) => seconds.ToString("0.######", CultureInfo.InvariantCulture);
}

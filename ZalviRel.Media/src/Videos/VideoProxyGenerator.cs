using ZalviRel.Core.Enums.Media;
using ZalviRel.Core.Media.Videos;
using ZalviRel.Media.Sources;
using ZalviRel.Media.Thumbnails;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Media.Videos;

/// <summary>
/// <c>ffmpeg</c> encode and stills for one video's proxy, split out of
/// <see cref="VideoProxyService"/>.
/// </summary>
internal static partial class VideoProxyGenerator
{
    /// <summary>
    /// A full proxy encode of a long source can run far past the still jobs' limit, so it gets its
    /// own ceiling.
    /// </summary>
    private static readonly TimeSpan EncodeTimeout = TimeSpan.FromMinutes(30);

    // A filmstrip or waveform is a one-frame job; if it exceeds this the source is unreadable.

    private static readonly TimeSpan StillTimeout = TimeSpan.FromMinutes(10);

    /// <summary>Whether a proxy (short-edge 720) already exists on disk.</summary>
    internal static bool VideoExists(string cacheRoot, string contentHash) =>
        ThumbnailCache.IsValidHash(contentHash)
        && File.Exists(ProxyCache.BuildPath(cacheRoot, contentHash, ProxyArtifact.Video));

    /// <summary>
    /// The input ffmpeg should read for the still artifacts: the proxy when one already
    /// exists, otherwise the original file.
    /// </summary>
    internal static string FilmstripInput(string cacheRoot, string contentHash, string sourcePath) =>
        VideoExists(cacheRoot, contentHash)
            ? ProxyCache.BuildPath(cacheRoot, contentHash, ProxyArtifact.Video)
            : sourcePath;

    /// <summary>Encodes the video proxy, then the filmstrip (filter-chain contract) and waveform.</summary>
    internal static async Task<bool> GenerateAsync(
        string? ffmpegPath,
        string cacheRoot,
        string sourcePath,
        string contentHash,
        double durationSeconds,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // An invalid hash yields no cache path, so nothing is generated and the job reports
        // failure.
        if (!ThumbnailCache.IsValidHash(contentHash))
        {
            return false;
        }

        // The encode runs first so the filmstrip below can read the smaller proxy instead of the
        // original.
        bool video = await EnsureArtifactAsync(
            cacheRoot, contentHash, ProxyArtifact.Video, logger,
            output => VideoArguments(sourcePath, output), EncodeTimeout, ffmpegPath, cancellationToken);

        // The filmstrip reads the proxy when the encode produced one.

        string filmstripInput = FilmstripInput(cacheRoot, contentHash, sourcePath);

        // Filmstrip and waveform results are ignored: only the video proxy decides the job's
        // outcome, and a missing still is made again on a later request.
        await EnsureArtifactAsync(
            cacheRoot, contentHash, ProxyArtifact.Filmstrip, logger,
            output => FilmstripArguments(filmstripInput, output, durationSeconds),
            StillTimeout, ffmpegPath, cancellationToken);
        // The waveform always reads the original, since it needs the source audio track rather
        // than the re-encoded one.
        await EnsureArtifactAsync(
            cacheRoot, contentHash, ProxyArtifact.Waveform, logger,
            output => WaveformArguments(sourcePath, output), StillTimeout, ffmpegPath, cancellationToken);
        // True when the proxy existed already or was just written, even if a still failed.
        return video;
    }

    /// <summary>Makes sure one artifact exists; emits nothing when it already does (cache once).</summary>
    private static async Task<bool> EnsureArtifactAsync(
        string cacheRoot,
        string contentHash,
        ProxyArtifact artifact,
        ILogger logger,
        Func<string, IEnumerable<string>> buildArguments,
        TimeSpan timeout,
        string? ffmpegPath,
        CancellationToken cancellationToken)
    {
        string output = ProxyCache.BuildPath(cacheRoot, contentHash, artifact);
        // Existence alone counts as done; the atomic write below means a file at this path is
        // never a half-written one.
        if (File.Exists(output))
        {
            return true;
        }

        try
        {
            // Cancellation is let through so shutdown stops the job instead of logging it as a
            // failure.
            return await FfmpegTools.WriteAtomicallyAsync(ffmpegPath, output, buildArguments, timeout, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A failed artifact drops out and the next play re-requests it.

            LogGenerationFailed(logger, artifact, contentHash, exception);
            return false;
        }
    }

    /// <summary>H.264/AAC mp4 at the fixed proxy bitrate, short edge 720.</summary>
    private static IEnumerable<string> VideoArguments(string sourcePath, string outputPath) =>
    [
        "-y",
        "-loglevel", "error",
        "-i", sourcePath,
        "-vf", $"scale=-2:{ProxyDefaults.ProxyHeight}",
        "-c:v", "libx264",
        "-preset", ProxyDefaults.ProxyPreset,
        "-crf", ProxyDefaults.ProxyCrf.ToString(System.Globalization.CultureInfo.InvariantCulture),
        "-pix_fmt", "yuv420p",
        "-c:a", "aac",
        "-b:a", "128k",
        "-movflags", "+faststart",
        outputPath,
    ];

    // The filmstrip filter-chain contract.

    private static IEnumerable<string> FilmstripArguments(string inputPath, string outputPath, double durationSeconds)
    {
        // An unknown or zero duration falls back to 80 seconds, which gives one frame per second
        // and still fills all 80 tiles.
        double seconds = durationSeconds > 0 ? durationSeconds : ProxyDefaults.FilmstripFrameCount;

        // One frame every (seconds / columns), then one row of `columns` frames — exactly the count the player maps onto the timeline.

        double frameSeconds = ProxyDefaults.FilmstripFrameCount / seconds;
        // Worked example: a 400-second video gives fps=0.2, one frame every 5 seconds, so 80
        // frames at height 90 tile into a single 80x1 image.
        return
        [
            "-y",
            "-loglevel", "error",
            "-i", inputPath,
            "-frames:v", "1",
            "-vf", string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"fps={frameSeconds:0.######},scale=-2:{ProxyDefaults.FilmstripFrameHeight},tile={ProxyDefaults.FilmstripFrameCount}x1"),
            "-q:v", ProxyDefaults.FilmstripJpegQuality.ToString(System.Globalization.CultureInfo.InvariantCulture),
            outputPath,
        ];
    }

    /// <summary>
    /// A fixed 2000x160 image in one grey colour, drawn from the whole audio stream in one frame.
    /// </summary>
    private static IEnumerable<string> WaveformArguments(string sourcePath, string outputPath) =>
    [
        "-y",
        "-loglevel", "error",
        "-i", sourcePath,
        "-filter_complex",
        $"showwavespic=s={ProxyDefaults.WaveformWidth}x{ProxyDefaults.WaveformHeight}:colors=#6b7280",
        "-frames:v", "1",
        outputPath,
    ];

    /// <summary>
    /// Logged at warning because a failed artifact is recoverable by a later request.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Proxy {Artifact} generation failed for hash {Hash}.")]
    private static partial void LogGenerationFailed(ILogger logger, ProxyArtifact artifact, string hash, Exception exception);
}

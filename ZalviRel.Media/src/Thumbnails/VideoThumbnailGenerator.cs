using System;
using System.Threading;
using System.Threading.Tasks;
using ZalviRel.Media.Videos;

namespace ZalviRel.Media.Thumbnails
{
    /// <summary>Generate a video thumbnail with `ffmpeg`: one frame a second into the clip (or the
    /// first frame for clips too short for that), deinterlaced, stretched to square pixels and,
    /// when requested, fitted to a long edge of `longEdgePixels`.</summary>
    internal static class VideoThumbnailGenerator
    {
        internal static async Task<bool> TryGenerateAsync(
            string ffmpegPath, string sourcePath, string targetPath, int? longEdgePixels, CancellationToken cancellationToken)
        {
            // Most clips have plenty of frames at 1s, seek back to the first for any clips
            // too short to have one yet.
            var done = await RunFfmpegAsync(ffmpegPath, sourcePath, targetPath, longEdgePixels, seekToSecond: true, cancellationToken);
            // A failed run at 1s (no frame there, or any other ffmpeg failure) gets one retry from
            // the first frame; a second failure returns false.
            if (!done)
                done = await RunFfmpegAsync(ffmpegPath, sourcePath, targetPath, longEdgePixels, seekToSecond: false, cancellationToken);
            return done;
        }

        private static async Task<bool> RunFfmpegAsync(
            string ffmpegPath, string sourcePath, string targetPath, int? longEdgePixels, bool seekToSecond, CancellationToken cancellationToken)
        {
            // -y lets ffmpeg overwrite a target left by the earlier seek attempt or a previous
            // run.
            var arguments = new System.Collections.Generic.List<string> { "-y", "-loglevel", "error" };

            // -ss placed before -i seeks the input rather than decoding and discarding the first
            // second.
            if (seekToSecond)
            {
                arguments.Add("-ss");
                arguments.Add("1");
            }

            arguments.Add("-i");
            arguments.Add(sourcePath);
            arguments.Add("-frames:v");
            arguments.Add("1");

            // Deinterlace, then stretch to square pixels before any long-edge fit.
            var filters = "yadif=deint=interlaced,scale=iw*sar:ih,setsar=1";

            // Shrink-only, aspect-preserving fit to the long edge, with even dimensions.
            if (longEdgePixels is { } longEdge)
                filters += $",scale='min({longEdge},iw)':'min({longEdge},ih)'"
                    + ":force_original_aspect_ratio=decrease:force_divisible_by=2";

            // Filters run left to right, so the long-edge fit sees square-pixel dimensions.
            arguments.Add("-vf");
            arguments.Add(filters);
            arguments.Add("-q:v");
            arguments.Add("4"); // JPEG quality 2-31 in ffmpeg's scale; 4 is generous for a thumbnail.
            arguments.Add(targetPath);

            if (System.IO.File.Exists(targetPath))
                System.IO.File.Delete(targetPath);

            // A zero exit code alone is not trusted; the file must also exist, since ffmpeg can
            // exit cleanly without writing a frame.
            return await FfmpegTools.RunAsync(ffmpegPath, arguments, Timeout, cancellationToken)
                && System.IO.File.Exists(targetPath);
        }

        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    }
}

/*
 * Makes portfolio display renditions. A photo is decoded upright into sRGB, shrunk to the size's
 * long edge, optionally watermarked at the bottom right, stripped of metadata, given IPTC credits
 * plus the source's own caption and headline, and written as AVIF or JPEG. Videos are transcoded
 * by ffmpeg to an H.264/AAC MP4, and posters are taken as a single frame. The configured watermark
 * is cached under a lock, keyed by path, length and write time, and the bundled watermark is the
 * fallback. Because GenerateFrom works on a clone, one LoadSource result can feed several
 * renditions.
 */
using System;
using ZalviRel.Core.Enums.Media;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Media;
using ZalviRel.Media.Thumbnails;
using ZalviRel.Media.Videos;
using ImageMagick;
using System.Linq;
using System.Security.Cryptography;

namespace ZalviRel.Media.Portfolio;

/// <summary>A watermark image's bytes and a short key derived from their hash.</summary>
public sealed record WatermarkOverlay(byte[] Bytes, string Key);

internal static class PortfolioRenditionGenerator
{
    /// <summary>
    /// The watermark is 22% of the rendition's width, and the margin is 2.5%. For a 2048 px wide
    /// image, the mark is 450 px wide and the margin is 51 px (2048 × 0.22 = 450.56 and 2048 ×
    /// 0.025 = 51.2, both truncated).
    /// </summary>
    private const double WatermarkWidthFraction = 0.22;
    private const double WatermarkMarginFraction = 0.025;
    private const int OverlayKeyLength = 16;

    /// <summary>The watermark bundled with the app, used when no overlay is configured.</summary>
    private static readonly Lazy<WatermarkOverlay> BundledOverlay = new(() => Describe(File.ReadAllBytes(
        Path.Combine(AppContext.BaseDirectory, "Assets", "watermark.png"))));
    private static readonly Lock OverlayGate = new();
    /// <summary>
    /// The stamp starts with an empty path, so the first configured file never matches it and is
    /// always read.
    /// </summary>
    private static (string path, long length, DateTime modified) _overlayStamp = (string.Empty, 0L, DateTime.MinValue);
    private static WatermarkOverlay _overlay = new([], string.Empty);
    private static readonly TimeSpan VideoTimeout = TimeSpan.FromHours(1);

    internal static WatermarkOverlay ResolveOverlay(string? configuredPath)
    {
        var path = configuredPath?.Trim();
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return BundledOverlay.Value;

        try
        {
            var file = new FileInfo(path);
            // Tuple equality compares path, size and UTC write time, so a replaced file with a
            // different length or write time is read again.
            var stamp = (path, file.Length, file.LastWriteTimeUtc);
            // The lock keeps _overlay and _overlayStamp consistent across threads. The stamp is
            // written after a successful read, so a read that fails leaves the old stamp, and the
            // next call retries.
            lock (OverlayGate)
            {
                if (_overlayStamp != stamp)
                {
                    _overlay = Describe(File.ReadAllBytes(path));
                    _overlayStamp = stamp;
                }
                return _overlay;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // This covers read failures after the File.Exists check, such as a deleted, locked or
            // unreadable file. The cached overlay is left as it was.
            return BundledOverlay.Value;
        }
    }

    /// <summary>
    /// The key is the first 16 lowercase hex characters of the SHA-256 of the bytes, so identical
    /// images get the same key whatever their path.
    /// </summary>
    private static WatermarkOverlay Describe(byte[] bytes) => new(bytes,
        Convert.ToHexStringLower(SHA256.HashData(bytes))[..OverlayKeyLength]);

    /// <summary>
    /// The arguments are built around whatever output path FfmpegTools passes in, and the run is
    /// limited to one hour.
    /// </summary>
    internal static Task<bool> TryGenerateVideoAsync(
        string ffmpegPath, string sourcePath, string targetPath, CancellationToken cancellationToken) =>
        FfmpegTools.WriteAtomicallyAsync(
            ffmpegPath,
            targetPath,
            output => VideoArguments(sourcePath, output),
            VideoTimeout,
            cancellationToken);

    /// <summary>
    /// Passing null for the long edge keeps the frame at the video's own size.
    /// </summary>
    internal static Task<bool> TryExtractPosterAsync(
        string ffmpegPath, string sourcePath, string targetPath, CancellationToken cancellationToken) =>
        VideoThumbnailGenerator.TryGenerateAsync(ffmpegPath, sourcePath, targetPath, null, cancellationToken);

    /// <summary>
    /// Filters: deinterlace, make pixels square, then shrink only to fit 1920×1920 with even
    /// dimensions. For example, 3840×2160 becomes 1920×1080, and 1280×720 stays as it is. Metadata
    /// is dropped, and faststart puts the index first so playback can begin early.
    /// </summary>
    private static IEnumerable<string> VideoArguments(string sourcePath, string outputPath) => new[]
    {
        "-y", "-loglevel", "error",
        "-i", sourcePath,
        "-vf", "yadif=deint=interlaced,scale=iw*sar:ih,setsar=1,"
               + "scale='min(1920,iw)':'min(1920,ih)':force_original_aspect_ratio=decrease:force_divisible_by=2",
        "-c:v", "libx264", "-preset", "veryfast", "-crf", "23",
        "-maxrate", "4M", "-bufsize", "8M",
        "-pix_fmt", "yuv420p",
        "-c:a", "aac", "-ac", "2", "-b:a", "160k",
        "-map_metadata", "-1",
        "-movflags", "+faststart",
        outputPath
    };

    /// <summary>Decode a source photo upright by its EXIF orientation and in sRGB.</summary>
    internal static ImageMagick.IMagickImage<byte> LoadSource(string sourcePath)
    {
        var image = MediaFileTypes.IsRawPhoto(sourcePath)
            ? DecodeRawSource(sourcePath)
            : new ImageMagick.MagickImage(sourcePath);
        // Orientation is fixed before any sizing, so the watermark and long edge apply to the
        // upright width.
        image.AutoOrient();
        image.TransformColorSpace(ImageMagick.ColorProfiles.SRGB);
        return image;
    }

    private static ImageMagick.MagickImage DecodeRawSource(string sourcePath)
    {
        try
        {
            // A null long edge decodes the raw file at full resolution.
            return PhotoThumbnailGenerator.DecodeRaw(sourcePath, longEdgePixels: null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) // Cancellation stays a cancellation, not a silent fallback.
        {
            // Falls back to the same ImageMagick decode every other photo takes.
            return new ImageMagick.MagickImage(sourcePath);
        }
    }

    internal static void GenerateFrom(
        ImageMagick.IMagickImage<byte> source, string targetPath, RenditionSize size, RenditionFormat format,
        RenditionVariant variant, ZalviRel.Core.Configuration.PublishingCredits? credits = null,
        byte[]? watermarkOverlay = null)
    {
        // The clone keeps the caller's source unchanged for later renditions.
        using var image = source.Clone();
        // Caption and headline are read here, before resizing and Strip discard the source's
        // profiles.
        var editorText = ReadEditorText(image);
        var longEdge = RenditionDefaults.LongEdge(size);
        // A long edge of 0 or less skips resizing. The ">" flag only shrinks, so 6000×4000 at 2048
        // becomes about 2048×1365, while smaller images keep their size.
        if (longEdge > 0)
            image.Thumbnail(new ImageMagick.MagickGeometry($"{longEdge}x{longEdge}>"));

        // The watermark is applied after resizing, so its 22% is measured on the final width.
        if (variant == RenditionVariant.Watermarked)
            ApplyWatermark(image, watermarkOverlay ?? BundledOverlay.Value.Bytes);

        // Strip removes all source metadata and profiles; the only metadata written back is the
        // IPTC block below.
        image.Strip();
        ApplyCredits(image, credits, editorText);
        image.ColorSpace = ImageMagick.ColorSpace.sRGB;
        (image.Quality, image.Format) = format switch
        {
            RenditionFormat.Avif => (55u, ImageMagick.MagickFormat.Avif),
            RenditionFormat.Jpeg => (82u, ImageMagick.MagickFormat.Jpg),
            _ => throw new ArgumentOutOfRangeException(nameof(format))
        };
        // Format is set explicitly above, so the encoder does not depend on the target's
        // extension.
        image.Write(targetPath);
    }

    private static void ApplyCredits(ImageMagick.IMagickImage<byte> image,
        ZalviRel.Core.Configuration.PublishingCredits? credits, EditorText editorText)
    {
        var profile = new ImageMagick.IptcProfile();
        SetIfPresent(profile, ImageMagick.IptcTag.Byline, credits?.Creator);
        SetIfPresent(profile, ImageMagick.IptcTag.CopyrightNotice, credits?.Copyright);
        SetIfPresent(profile, ImageMagick.IptcTag.Contact, credits?.Contact);
        SetIfPresent(profile, ImageMagick.IptcTag.Headline, editorText.Headline);
        SetIfPresent(profile, ImageMagick.IptcTag.Caption, editorText.Caption);
        // The profile is attached only when at least one value was set, so an image with no
        // credits gets no empty IPTC block.
        if (profile.Values.Any())
            image.SetProfile(profile);
    }

    private static void SetIfPresent(ImageMagick.IptcProfile profile, ImageMagick.IptcTag tag, string? value)
    {
        // Empty strings count as absent, which matches the "" that ReadEditorText uses for missing
        // tags.
        if (!string.IsNullOrEmpty(value))
            profile.SetValue(tag, value);
    }

    private static EditorText ReadEditorText(ImageMagick.IMagickImage<byte> image)
    {
        var profile = image.GetIptcProfile();

        return profile is not null
            ? new EditorText(
                Caption: profile.GetValue(ImageMagick.IptcTag.Caption)?.Value ?? "",
                Headline: profile.GetValue(ImageMagick.IptcTag.Headline)?.Value ?? "")
            : new EditorText(Caption: "", Headline: "");
    }

    private sealed record EditorText(string Caption, string Headline);

    private static void ApplyWatermark(ImageMagick.IMagickImage<byte> image, byte[] overlayBytes)
    {
        using var mark = new ImageMagick.MagickImage(overlayBytes);
        // The width is truncated, and Max keeps the mark at least 1 px wide for very narrow
        // images.
        var markWidth = Math.Max(1u, (uint)(image.Width * WatermarkWidthFraction));
        // Resizing by percentage keeps the mark's aspect ratio: a 1000 px mark targeting 450 px is
        // scaled to 45%.
        if (mark.Width != markWidth)
            mark.Resize(new ImageMagick.Percentage(markWidth * 100d / mark.Width));
        var margin = (int)(image.Width * WatermarkMarginFraction);
        // With Southeast gravity, the offsets are measured inward from the bottom-right corner.
        image.Composite(mark, ImageMagick.Gravity.Southeast, margin, margin, ImageMagick.CompositeOperator.Over);
    }

    /// <exception cref="ImageMagick.MagickException"/>
    /// <exception cref="ArgumentOutOfRangeException"/>
    internal static void Generate(string sourcePath, string targetPath, RenditionSize size, RenditionFormat format,
        RenditionVariant variant = RenditionVariant.Plain, ZalviRel.Core.Configuration.PublishingCredits? credits = null,
        byte[]? watermarkOverlay = null)
    {
        // The decoded source is disposed once this single rendition is written.
        using var source = LoadSource(sourcePath);
        GenerateFrom(source, targetPath, size, format, variant, credits, watermarkOverlay);
    }
}

/*
 * Turns a photo file into a JPEG thumbnail: RAW files go through DecodeRaw, others straight into
 * ImageMagick, then the image is auto-oriented, shrunk to the requested long edge and written at
 * the given quality. DecodeRaw uses ImageIO on macOS; elsewhere it opens the file with LibRaw,
 * falls back to EmbeddedPreviews when LibRaw cannot open it, returns LibRaw's thumbnail when it is
 * large enough, and otherwise demosaics the sensor data.
 */
using System.IO;
using ImageMagick;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Media.Platform;
using Sdcb.LibRaw;

namespace ZalviRel.Media.Thumbnails;

internal static class PhotoThumbnailGenerator
{
    internal static void Generate(string sourcePath, string targetPath, int? longEdgePixels, int jpegQuality)
    {
        using var image = MediaFileTypes.IsRawPhoto(sourcePath) ? DecodeRaw(sourcePath, longEdgePixels) : new MagickImage(sourcePath);
        image.AutoOrient();
        if (longEdgePixels is { } longEdge)
            image.Thumbnail(new MagickGeometry($"{longEdge}x{longEdge}>"));
        image.Quality = (uint)jpegQuality;
        image.Format = MagickFormat.Jpeg;
        image.Write(targetPath);
    }

    /// <summary>
    /// Embedded previews are almost always enough for ingest, sidecar matching, and the gallery. Decode the sensor only
    /// when the caller needs more pixels than the preview contains.
    /// </summary>
    internal static MagickImage DecodeRaw(string sourcePath, int? longEdgePixels)
    {
        if (OperatingSystem.IsMacOS())
            return MacImageIO.Decode(sourcePath, longEdgePixels)
                ?? throw new InvalidDataException($"ImageIO cannot read {Path.GetFileName(sourcePath)}.");
        RawContext raw;
        byte[]? jpeg = null;
        try
        {
            // If opening fails and Largest finds a preview, that JPEG is returned; if Largest
            // returns null the filter is false and the LibRaw exception propagates.
            raw = RawContext.OpenFile(sourcePath);
        }
        catch (LibRawException) when ((jpeg = EmbeddedPreviews.Largest(sourcePath)) is not null)
        {
            // LibRaw's TIFF scanner cannot reach a preview stored in a non-continuable SubIFD.
            return new MagickImage(jpeg);
        }
        using (raw)
        {
            try
            {
                raw.UnpackThumbnail();
                using var thumbnail = raw.MakeDcrawMemoryThumbnail();
                var embedded = ToMagickImage(thumbnail);
                // A 1620-pixel preview against a 2560 request on a 6000-pixel sensor fails
                // min(2560, 6000), so the sensor is decoded.
                if (EmbeddedPreviewSuffices((int)Math.Max(embedded.Width, embedded.Height), longEdgePixels, Math.Max(raw.Width, raw.Height)))
                    return embedded;
                embedded.Dispose();
            }
            catch (LibRawException)
            {
                // Some RAW containers have image pages but no extractable thumbnail. Fall back to decoding the sensor data.
            }
            raw.Unpack();
            raw.DcrawProcess();
            using var processed = raw.MakeDcrawMemoryImage();
            return ToMagickImage(processed);
        }
    }

    /// <summary>
    /// With no request, null becomes int.MaxValue, so the preview must reach the sensor's full long
    /// edge.
    /// </summary>
    internal static bool EmbeddedPreviewSuffices(int previewLongEdge, int? requestedLongEdge, int sourceLongEdge) =>
        previewLongEdge >= Math.Min(requestedLongEdge ?? int.MaxValue, sourceLongEdge);

    private static MagickImage ToMagickImage(ProcessedImage processed)
    {
        if (processed.ImageType == ProcessedImageType.JPEG)
            return new MagickImage(processed.AsSpan<byte>().ToArray());
        if (processed.Channels != 3)
            throw new NotSupportedException($"Unsupported LibRaw bitmap with {processed.Channels} channels.");
        // 16-bit output is read as shorts, anything else as bytes.
        var settings = new PixelReadSettings((uint)processed.Width, (uint)processed.Height,
            processed.Bits == 16 ? StorageType.Short : StorageType.Char, PixelMapping.RGB);
        var image = new MagickImage();
        image.ReadPixels(processed.AsSpan<byte>(), settings);
        return image;
    }
}

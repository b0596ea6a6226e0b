// Stands in for Sdcb.LibRaw, which the NuGet registry does not serve; the work is handed on to Magick.NET
// (whose libraw delegate reads the RAW formats, and whose own coders read JPEG, TIFF and the rest).
using System.Globalization;
using ImageMagick;
using ImageMagick.Formats;
using Sdcb.LibRaw.Natives;

namespace Sdcb.LibRaw;

/// <summary>
/// One opened image file. OpenFile pings it (size, metadata, embedded preview); Unpack and
/// DcrawProcess decode the pixels; the Make* methods hand out the results.
/// </summary>
public sealed class RawContext : IDisposable
{
    // TIFF-based RAW files (NEF, CR2, ARW, DNG, ORF, PEF, ...) keep their EXIF near the start.
    private const int TiffHeaderBytes = 4 << 20;

    private readonly string path;
    private readonly MagickImage header;
    private byte[]? exifBytes;
    private ProcessedImage? thumbnail;
    private MagickImage? pixels;
    private bool processed;

    private RawContext(string path, MagickImage header)
    {
        this.path = path;
        this.header = header;
        exifBytes = FindExif(path, header);
        try
        {
            ReadMetadata(exifBytes is null ? null : new ExifProfile(exifBytes));
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or IndexOutOfRangeException)
        {
            // A damaged EXIF block leaves only what LibRaw itself reported.
            exifBytes = null;
            ReadMetadata(null);
        }
    }

    public int Width => (int)header.Width;
    public int Height => (int)header.Height;
    public LibRawImageParams ImageParams { get; private set; }
    public LibRawImageOtherParams ImageOtherParams { get; private set; }
    public LibRawLensInfo LensInfo { get; private set; }

    public static RawContext OpenFile(string path)
    {
        var header = new MagickImage();
        try
        {
            header.Ping(path, new MagickReadSettings(new DngReadDefines { ReadThumbnail = true }));
            return new RawContext(path, header);
        }
        catch (Exception exception) when (exception is MagickException or IOException or UnauthorizedAccessException)
        {
            header.Dispose();
            throw new LibRawException($"Cannot open {Path.GetFileName(path)}: {exception.Message}", exception);
        }
    }

    /// <summary>Finds the embedded preview: LibRaw's thumbnail for RAW files, else the EXIF thumbnail.</summary>
    public void UnpackThumbnail()
    {
        thumbnail?.Dispose();
        thumbnail = null;
        if (header.GetProfile("dng:thumbnail")?.ToByteArray() is { Length: > 0 } data)
        {
            if (header.GetAttribute("dng:thumbnail.type") == "bitmap")
            {
                string[] size = (header.GetAttribute("dng:thumbnail.geometry") ?? "").Split('x');
                if (size.Length != 2 || !int.TryParse(size[0], out int width) || !int.TryParse(size[1], out int height)
                    || !int.TryParse(header.GetAttribute("dng:thumbnail.bits"), out int bits)
                    || !int.TryParse(header.GetAttribute("dng:thumbnail.colors"), out int colors))
                    throw new LibRawException($"The bitmap thumbnail of {Path.GetFileName(path)} has no usable size.");
                thumbnail = new ProcessedImage(ProcessedImageType.Bitmap, width, height, bits, colors, data);
                return;
            }
            thumbnail = JpegThumbnail(data);
            return;
        }
        if (exifBytes is not null)
        {
            var exif = new ExifProfile(exifBytes);
            long offset = exif.ThumbnailOffset, length = exif.ThumbnailLength;
            if (length > 0 && offset > 0 && offset + length <= exifBytes.Length)
            {
                thumbnail = JpegThumbnail(exifBytes.AsSpan((int)offset, (int)length).ToArray());
                return;
            }
        }
        throw new LibRawException($"{Path.GetFileName(path)} has no embedded thumbnail.");
    }

    public ProcessedImage MakeDcrawMemoryThumbnail()
    {
        ProcessedImage image = thumbnail ?? throw new LibRawException("UnpackThumbnail must come before MakeDcrawMemoryThumbnail.");
        thumbnail = null;
        return image;
    }

    /// <summary>Decodes the full image (for RAW files, through Magick.NET's libraw delegate).</summary>
    public void Unpack()
    {
        pixels?.Dispose();
        processed = false;
        try
        {
            pixels = new MagickImage(path);
        }
        catch (Exception exception) when (exception is MagickException or IOException or UnauthorizedAccessException)
        {
            pixels = null;
            throw new LibRawException($"Cannot decode {Path.GetFileName(path)}: {exception.Message}", exception);
        }
    }

    /// <summary>Bakes the orientation into the pixels and brings them to 8-bit sRGB, as LibRaw's output is.</summary>
    public void DcrawProcess()
    {
        MagickImage image = pixels ?? throw new LibRawException("Unpack must come before DcrawProcess.");
        try
        {
            image.AutoOrient();
            if (image.HasProfile("icc"))
                image.TransformColorSpace(ColorProfiles.SRGB);
            image.ColorSpace = ColorSpace.sRGB;
            image.Depth = 8;
        }
        catch (MagickException exception)
        {
            throw new LibRawException($"Cannot process {Path.GetFileName(path)}: {exception.Message}", exception);
        }
        processed = true;
    }

    /// <summary>The processed image as an 8-bit, 3-channel RGB bitmap.</summary>
    public ProcessedImage MakeDcrawMemoryImage()
    {
        if (!processed || pixels is null)
            throw new LibRawException("DcrawProcess must come before MakeDcrawMemoryImage.");
        byte[] rgb = pixels.ToByteArray(MagickFormat.Rgb);
        return new ProcessedImage(ProcessedImageType.Bitmap, (int)pixels.Width, (int)pixels.Height, 8, 3, rgb);
    }

    public void Dispose()
    {
        thumbnail?.Dispose();
        pixels?.Dispose();
        header.Dispose();
    }

    private static ProcessedImage JpegThumbnail(byte[] jpeg)
    {
        try
        {
            var info = new MagickImageInfo(jpeg);
            return new ProcessedImage(ProcessedImageType.JPEG, (int)info.Width, (int)info.Height, 8, 3, jpeg);
        }
        catch (MagickException exception)
        {
            throw new LibRawException($"The embedded thumbnail cannot be read: {exception.Message}", exception);
        }
    }

    /// <summary>
    /// The raw EXIF block: the one Magick.NET found (JPEG, TIFF, HEIC, ...), else the file's own TIFF
    /// structure, else the EXIF inside LibRaw's embedded JPEG preview.
    /// </summary>
    private static byte[]? FindExif(string path, MagickImage header)
    {
        if (header.GetProfile("exif")?.ToByteArray() is { Length: > 0 } exif)
            return exif;
        // Magick.NET's EXIF reader takes the TIFF structure behind an "Exif\0\0" marker, as in a JPEG.
        byte[] start = new byte[6 + TiffHeaderBytes];
        "Exif\0\0"u8.CopyTo(start);
        using (FileStream stream = File.OpenRead(path))
            Array.Resize(ref start, 6 + stream.ReadAtLeast(start.AsSpan(6), TiffHeaderBytes, throwOnEndOfStream: false));
        if (start.AsSpan(6).StartsWith("II*\0"u8) || start.AsSpan(6).StartsWith("MM\0*"u8))
            return start;
        if (header.GetProfile("dng:thumbnail")?.ToByteArray() is { Length: > 0 } preview && header.GetAttribute("dng:thumbnail.type") == "jpeg")
        {
            try
            {
                using var image = new MagickImage();
                image.Ping(preview);
                return image.GetProfile("exif")?.ToByteArray();
            }
            catch (MagickException)
            {
            }
        }
        return null;
    }

    private void ReadMetadata(IExifProfile? exif)
    {
        string? make = exif?.GetValue(ExifTag.Make)?.Value;
        string? model = exif?.GetValue(ExifTag.Model)?.Value;
        // For RAW files LibRaw's own view of the camera, which the delegate reports as properties.
        ImageParams = new LibRawImageParams
        {
            Make = string.IsNullOrWhiteSpace(make) ? header.GetAttribute("dng:make") : make,
            Model = string.IsNullOrWhiteSpace(model) ? header.GetAttribute("dng:camera.model.name") : model,
        };
        LensInfo = new LibRawLensInfo { Lens = exif?.GetValue(ExifTag.LensModel)?.Value };
        if (exif is null)
        {
            ImageOtherParams = new LibRawImageOtherParams { Timestamp = DngTimestamp() };
            return;
        }

        long timestamp = 0;
        string? taken = exif.GetValue(ExifTag.DateTimeOriginal)?.Value ?? exif.GetValue(ExifTag.DateTime)?.Value;
        if (DateTime.TryParseExact(taken?.Trim('\0', ' '), "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime local))
            timestamp = new DateTimeOffset(local).ToUnixTimeSeconds();
        ushort[]? ratings = exif.GetValue(ExifTag.ISOSpeedRatings)?.Value;
        float iso = ratings is { Length: > 0 } ? ratings[0] : exif.GetValue(ExifTag.ISOSpeed)?.Value ?? 0;

        var gps = new LibRawGps();
        Rational[]? latitude = exif.GetValue(ExifTag.GPSLatitude)?.Value;
        Rational[]? longitude = exif.GetValue(ExifTag.GPSLongitude)?.Value;
        string? latitudeRef = exif.GetValue(ExifTag.GPSLatitudeRef)?.Value;
        string? longitudeRef = exif.GetValue(ExifTag.GPSLongitudeRef)?.Value;
        if (latitude is { Length: 3 } && longitude is { Length: 3 } && !string.IsNullOrEmpty(latitudeRef) && !string.IsNullOrEmpty(longitudeRef))
        {
            gps.LatitudeDegrees = (float)latitude[0].ToDouble();
            gps.LatitudeMinutes = (float)latitude[1].ToDouble();
            gps.LatitudeSeconds = (float)latitude[2].ToDouble();
            gps.LongitudeDegrees = (float)longitude[0].ToDouble();
            gps.LongitudeMinutes = (float)longitude[1].ToDouble();
            gps.LongitudeSeconds = (float)longitude[2].ToDouble();
            gps.LatitudeReference = (byte)latitudeRef[0];
            gps.LongitudeReference = (byte)longitudeRef[0];
            gps.GPSParsed = 1;
        }

        ImageOtherParams = new LibRawImageOtherParams
        {
            IsoSpeed = iso,
            Shutter = (float)(exif.GetValue(ExifTag.ExposureTime)?.Value.ToDouble() ?? 0),
            Aperture = (float)(exif.GetValue(ExifTag.FNumber)?.Value.ToDouble() ?? 0),
            FocalLength = (float)(exif.GetValue(ExifTag.FocalLength)?.Value.ToDouble() ?? 0),
            Timestamp = timestamp != 0 ? timestamp : DngTimestamp(),
            ParsedGPS = gps,
        };
    }

    // The delegate writes LibRaw's own timestamp as an ISO 8601 date.
    private long DngTimestamp() =>
        DateTimeOffset.TryParse(header.GetAttribute("dng:create.date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset date)
            && date.ToUnixTimeSeconds() > 0 ? date.ToUnixTimeSeconds() : 0;
}

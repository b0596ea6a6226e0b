/*
 * Reads images and camera metadata on macOS through ImageIO, CoreFoundation and CoreGraphics,
 * calling them directly through P/Invoke. Decode opens an ImageSource by path and asks ImageIO for
 * a JPEG-encoded thumbnail whose long edge is capped at the requested size. It accepts the
 * embedded preview when it is large enough; otherwise it asks again with a forced full decode, and
 * the resulting bytes go to Magick.NET. ReadMetadata uses the same source and reads the EXIF, TIFF
 * and GPS property dictionaries into a CaptureMetadata. Native constant keys are resolved once
 * into a lazily built Symbols table that both paths share.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using ImageMagick;
using ZalviRel.Core.Media;
using ZalviRel.Media.Metadata;
using ZalviRel.Media.Thumbnails;

namespace ZalviRel.Media.Platform;

/// <summary>
/// Image decoding and capture metadata through the macOS ImageIO framework.
/// <para>
/// A source is opened by path, scaled to the requested long edge as a JPEG thumbnail and handed
/// to Magick.NET. The embedded preview is used when it is large enough; otherwise the full image
/// is decoded.
/// </para>
/// </summary>
[SupportedOSPlatform("macos")]
internal static partial class MacImageIO
{
    /// <summary>
    /// Absolute framework paths used both by the DllImport and LibraryImport declarations and by
    /// Symbols.Load, so both bind to the same system libraries.
    /// </summary>
    private const string CoreFoundationPath =
        "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    private const string ImageIOPath =
        "/System/Library/Frameworks/ImageIO.framework/ImageIO";

    private const string CoreGraphicsPath =
        "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";

    // CFStringEncoding.kCFStringEncodingUTF8.
    private const uint Utf8 = 0x08000100;

    // CFURLPathStyle.kCFURLPOSIXPathStyle.
    private const int PosixPathStyle = 0;

    // CFNumberType.kCFNumberSInt32Type and kCFNumberDoubleType.
    private const nint NumberSInt32 = 3;
    private const nint NumberDouble = 13;

    /// <summary>
    /// Functions named with Create or Copy return references that the caller must give back through
    /// CFRelease; Get functions, such as CFDictionaryGetValue and CFArrayGetValueAtIndex, return
    /// borrowed references that are never released here.
    /// </summary>
    [DllImport(CoreFoundationPath, ExactSpelling = true)]
    private static extern void CFRelease(nint cf);

    [DllImport(CoreFoundationPath, ExactSpelling = true)]
    private static extern nint CFDictionaryGetValue(nint dict, nint key);

    [DllImport(CoreFoundationPath, ExactSpelling = true)]
    private static extern nint CFGetTypeID(nint cf);

    [DllImport(CoreFoundationPath, ExactSpelling = true)]
    private static extern nint CFStringGetTypeID();

    [DllImport(CoreFoundationPath, ExactSpelling = true)]
    private static extern nint CFNumberGetTypeID();

    [DllImport(CoreFoundationPath, ExactSpelling = true)]
    private static extern nint CFArrayGetTypeID();

    [DllImport(CoreFoundationPath, ExactSpelling = true)]
    private static extern nint CFArrayGetCount(nint array);

    [DllImport(CoreFoundationPath, ExactSpelling = true)]
    private static extern nint CFArrayGetValueAtIndex(nint array, nint index);

    [DllImport(CoreFoundationPath, ExactSpelling = true)]
    private static extern nint CFStringGetLength(nint text);

    [DllImport(CoreFoundationPath, ExactSpelling = true)]
    private static extern nint CFDataCreateMutable(nint alloc, nint capacity);

    [DllImport(CoreFoundationPath, ExactSpelling = true)]
    private static extern nint CFDataGetLength(nint data);

    [DllImport(CoreFoundationPath, ExactSpelling = true)]
    private static extern nint CFDataGetBytePtr(nint data);

    [DllImport(ImageIOPath, ExactSpelling = true)]
    private static extern nint CGImageSourceCreateWithURL(nint url, nint options);

    [DllImport(ImageIOPath, ExactSpelling = true)]
    private static extern nint CGImageSourceCopyPropertiesAtIndex(nint source, nint index, nint options);

    [DllImport(ImageIOPath, ExactSpelling = true)]
    private static extern nint CGImageSourceCreateThumbnailAtIndex(nint source, nint index, nint options);

    [DllImport(ImageIOPath, ExactSpelling = true)]
    private static extern nint CGImageDestinationCreateWithData(nint data, nint type, nint count, nint options);

    [DllImport(ImageIOPath, ExactSpelling = true)]
    private static extern void CGImageDestinationAddImage(nint destination, nint image, nint properties);

    [DllImport(CoreGraphicsPath, ExactSpelling = true)]
    private static extern nint CGImageGetWidth(nint image);

    [DllImport(CoreGraphicsPath, ExactSpelling = true)]
    private static extern nint CGImageGetHeight(nint image);

    /// <summary>
    /// Marshals the managed string as a NUL-terminated C string, which CoreFoundation reads as
    /// UTF-8 because of the Utf8 encoding argument; a zero result means creation failed.
    /// </summary>
    [LibraryImport(CoreFoundationPath)]
    internal static partial nint CFStringCreateWithCString(nint alloc,
        [MarshalAs(UnmanagedType.LPStr)] string text, uint encoding);

    [LibraryImport(CoreFoundationPath)]
    private static partial nint CFURLCreateWithFileSystemPath(nint alloc,
        nint path, int pathStyle, [MarshalAs(UnmanagedType.U1)] bool isDirectory);

    /// <summary>
    /// With the kCFType callback tables the dictionary retains its keys and values, so callers may
    /// release their own value objects after the dictionary is released.
    /// </summary>
    [LibraryImport(CoreFoundationPath)]
    private static partial nint CFDictionaryCreate(nint alloc, nint[] keys, nint[] values, nint count,
        nint keyCallBacks, nint valueCallBacks);

    // CFNumberCreate reads the value through a pointer, so there is one overload per value type.
    [LibraryImport(CoreFoundationPath, EntryPoint = "CFNumberCreate")]
    private static unsafe partial nint CFNumberCreateInt32(nint alloc, nint type, ref int value);

    [LibraryImport(CoreFoundationPath, EntryPoint = "CFNumberCreate")]
    private static unsafe partial nint CFNumberCreateDouble(nint alloc, nint type, ref double value);

    /// <summary>
    /// Always converts to double whatever the stored number type is; the false result is handled in
    /// ReadNumber.
    /// </summary>
    [LibraryImport(CoreFoundationPath)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static partial bool CFNumberGetValue(nint number, nint type, out double value);

    [LibraryImport(CoreFoundationPath)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static unsafe partial bool CFStringGetCString(nint text, Span<byte> buffer,
        nint bufferSize, uint encoding);

    [LibraryImport(ImageIOPath)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static partial bool CGImageDestinationFinalize(nint destination);

    /// <summary>
    /// Returns null when the file cannot be opened or no thumbnail can be produced; a null
    /// longEdgePixels means no size cap beyond the source's own size.
    /// </summary>
    internal static MagickImage? Decode(string path, int? longEdgePixels)
    {
        using var source = ImageSource.Open(path);
        if (source is null)
        {
            return null;
        }

        // 0 when the source does not report its dimensions, which lifts that bound in the next
        // step.
        var sourceLongEdge = source.LongEdge();
        // The cap never exceeds the source, so nothing is upscaled: a request of 1024 on a
        // 6000-pixel source gives 1024, a request of 8000 on a 4000-pixel source gives 4000, and a
        // null request on a source of unknown size gives int.MaxValue.
        var maxPixels = Math.Min(longEdgePixels ?? int.MaxValue,
            sourceLongEdge > 0 ? sourceLongEdge : int.MaxValue);

        // The embedded preview is tried first; the full image is decoded only when it falls short.
        var picture = source.ThumbnailJpeg(maxPixels, false);
        if (picture is null
            || !PhotoThumbnailGenerator.EmbeddedPreviewSuffices(picture.LongEdge, longEdgePixels, sourceLongEdge))
        {
            // If the forced full decode fails, the earlier preview, if any, is still used rather
            // than returning nothing.
            picture = source.ThumbnailJpeg(maxPixels, true) ?? picture;
        }

        // Magick.NET decodes the JPEG bytes produced by Encode, not the original file.
        return picture is null ? null : new MagickImage(picture.Bytes);
    }

    /// <summary>
    /// Never returns null; an unopenable file yields CaptureMetadata.Empty.
    /// </summary>
    internal static CaptureMetadata ReadMetadata(string path)
    {
        using var source = ImageSource.Open(path);
        return source?.Metadata() ?? CaptureMetadata.Empty;
    }

    /// <summary>
    /// Global constants and callback tables, resolved once. The <c>kCGImageProperty*</c> and
    /// <c>kCGImageSource*</c> keys are exported pointer globals, and the two callback tables are
    /// handed to <c>CFDictionaryCreate</c> by address.
    /// </summary>
    private static readonly Lazy<Symbols> Loaded = new(Symbols.Load);

    /// <summary>An opaque <c>CGImageSourceRef</c>; released on dispose.</summary>
    private sealed class ImageSource : IDisposable
    {
        /// <summary>
        /// Owned CGImageSourceRef obtained from CGImageSourceCreateWithURL and released once in
        /// Dispose.
        /// </summary>
        private nint _handle;

        public ImageSource(nint handle) => _handle = handle;

        /// <summary>
        /// Builds a CFString from the path, turns it into a non-directory POSIX file URL and opens
        /// an image source on it, returning null if any step yields zero.
        /// </summary>
        internal static ImageSource? Open(string path)
        {
            var cfPath = CFStringCreateWithCString(0, path, Utf8);
            if (cfPath == 0)
            {
                return null;
            }

            try
            {
                var url = CFURLCreateWithFileSystemPath(0, cfPath, PosixPathStyle, false);
                if (url == 0)
                {
                    return null;
                }

                try
                {
                    var source = CGImageSourceCreateWithURL(url, 0);
                    return source == 0 ? null : new ImageSource(source);
                }
                finally
                {
                    // The source holds what it needs from the URL, so the URL and path string are
                    // released on every exit path, including when creation fails.
                    CFRelease(url);
                }
            }
            finally
            {
                CFRelease(cfPath);
            }
        }

        /// <summary>The source's larger pixel dimension, or 0 when it is not known.</summary>
        internal int LongEdge()
        {
            // Copies the property dictionary of the first image in the source; the copy is owned
            // and released in the finally block.
            var properties = CGImageSourceCopyPropertiesAtIndex(_handle, 0, 0);
            if (properties == 0)
            {
                return 0;
            }

            try
            {
                var symbols = Loaded.Value;
                var width = NumberValue(properties, symbols.PixelWidth) ?? 0;
                var height = NumberValue(properties, symbols.PixelHeight) ?? 0;
                // Missing width or height counts as 0, so a source reporting only width 4000 gives
                // 4000, and one reporting neither gives 0.
                return (int)Math.Max(width, height);
            }
            finally
            {
                CFRelease(properties);
            }
        }

        /// <summary>
        /// With fromImageAlways false, ImageIO may return the embedded thumbnail and decodes the
        /// full image only when none is embedded; with true it always decodes the full image.
        /// </summary>
        internal JpegPicture? ThumbnailJpeg(int maxPixels, bool fromImageAlways)
        {
            var symbols = Loaded.Value;

            // An uncapped request arrives as int.MaxValue; clamp it before handing it to ImageIO.
            var maxPixelSize = Math.Min(maxPixels, 100_000);
            // Passed by reference because CFNumberCreate copies the value through a pointer; a
            // zero result skips thumbnail creation and the method returns null.
            var maxPixelSizeNumber = CFNumberCreateInt32(0, NumberSInt32, ref maxPixelSize);

            // keys and values are parallel arrays: the chosen source option and the transform flag
            // both map to kCFBooleanTrue, and the size limit maps to the new CFNumber, which makes
            // ImageIO apply the stored orientation and bound the long edge.
            nint[] keys =
            [
                fromImageAlways
                    ? symbols.ThumbnailFromImageAlways
                    : symbols.ThumbnailFromImageIfAbsent,
                symbols.ThumbnailWithTransform,
                symbols.ThumbnailMaxPixelSize,
            ];
            nint[] values =
            [
                symbols.True,
                symbols.True,
                maxPixelSizeNumber,
            ];

            var options = maxPixelSizeNumber == 0
                ? 0
                : CFDictionaryCreate(0, keys, values, keys.Length,
                    symbols.TypeDictionaryKeyCallBacks, symbols.TypeDictionaryValueCallBacks);

            // Starts at zero so the finally block can tell whether a thumbnail was created and
            // needs releasing.
            nint thumbnail = 0;
            try
            {
                thumbnail = options == 0
                    ? 0
                    : CGImageSourceCreateThumbnailAtIndex(_handle, 0, options);
                // The CGImage is only needed long enough to be encoded; Encode copies its bytes
                // into managed memory before the release below.
                return thumbnail == 0 ? null : Encode(thumbnail);
            }
            finally
            {
                // Each owned object is released only when its creation succeeded, since CFRelease
                // must not be passed zero.
                if (thumbnail != 0)
                {
                    CFRelease(thumbnail);
                }
                if (options != 0)
                {
                    CFRelease(options);
                }
                if (maxPixelSizeNumber != 0)
                {
                    CFRelease(maxPixelSizeNumber);
                }
            }
        }

        /// <summary>
        /// Encodes a CGImage as a single-frame JPEG into an in-memory CFData and returns the bytes
        /// with the image's long edge, or null when the destination cannot be created or finalizing
        /// fails.
        /// </summary>
        private static JpegPicture? Encode(nint image)
        {
            var symbols = Loaded.Value;
            // Measured from the decoded image itself, so it reflects the actual thumbnail size
            // after scaling and orientation.
            var longEdge = (int)Math.Max(CGImageGetWidth(image), CGImageGetHeight(image));

            // A capacity of 0 lets the mutable data grow without limit as the encoder writes into
            // it.
            var data = CFDataCreateMutable(0, 0);
            // The JPEG uniform type identifier, which selects the encoder for the destination.
            var type = CFStringCreateWithCString(0, "public.jpeg", Utf8);
            var destination = data == 0 || type == 0
                ? 0
                : CGImageDestinationCreateWithData(data, type, 1, 0);

            // Quality on a 0 to 1 scale, supplied through the lossy compression quality key.
            double quality = 0.95;
            var qualityNumber = CFNumberCreateDouble(0, NumberDouble, ref quality);
            nint[] optionKeys = [symbols.LossyCompressionQuality];
            nint[] optionValues = [qualityNumber];
            // If the quality number could not be created, options stays zero and the image is
            // added without a quality setting.
            var options = destination == 0 || qualityNumber == 0
                ? 0
                : CFDictionaryCreate(0, optionKeys, optionValues, 1,
                    symbols.TypeDictionaryKeyCallBacks, symbols.TypeDictionaryValueCallBacks);

            try
            {
                if (destination == 0)
                {
                    return null;
                }

                CGImageDestinationAddImage(destination, image, options);
                // The bytes are only complete after a successful finalize, and they must be copied
                // out before data is released in the finally block.
                return CGImageDestinationFinalize(destination)
                    ? new JpegPicture(ReadBytes(data), longEdge)
                    : null;
            }
            finally
            {
                // Released in reverse order of creation; data comes last because the destination
                // writes into it.
                if (options != 0)
                {
                    CFRelease(options);
                }
                if (qualityNumber != 0)
                {
                    CFRelease(qualityNumber);
                }
                if (destination != 0)
                {
                    CFRelease(destination);
                }
                if (type != 0)
                {
                    CFRelease(type);
                }
                if (data != 0)
                {
                    CFRelease(data);
                }
            }
        }

        /// <summary>
        /// Copies the CFData contents into a new managed array, so the result stays valid after the
        /// CFData is released.
        /// </summary>
        private static byte[] ReadBytes(nint data)
        {
            var length = (int)CFDataGetLength(data);
            var bytes = new byte[length];
            var pointer = CFDataGetBytePtr(data);
            // An empty CFData or a zero byte pointer yields an empty array instead of copying.
            if (length > 0 && pointer != 0)
            {
                Marshal.Copy(pointer, bytes, 0, length);
            }
            return bytes;
        }

        /// <summary>
        /// Each sub-dictionary lookup may return zero when the file lacks that block; the value
        /// helpers treat a zero dictionary as absent, so missing blocks simply leave their fields
        /// null.
        /// </summary>
        internal CaptureMetadata Metadata()
        {
            var properties = CGImageSourceCopyPropertiesAtIndex(_handle, 0, 0);
            if (properties == 0)
            {
                return CaptureMetadata.Empty;
            }

            try
            {
                var symbols = Loaded.Value;
                // These are borrowed from properties and stay valid only until properties is
                // released at the end of this method.
                var exif = CFDictionaryGetValue(properties, symbols.ExifDictionary);
                var exifAux = CFDictionaryGetValue(properties, symbols.ExifAuxDictionary);
                var tiff = CFDictionaryGetValue(properties, symbols.TiffDictionary);
                var gps = CFDictionaryGetValue(properties, symbols.GpsDictionary);

                var isoSpeed = FirstNumberValue(exif, symbols.ExifIsoSpeedRatings);
                var pixelWidth = NumberValue(properties, symbols.PixelWidth);
                var pixelHeight = NumberValue(properties, symbols.PixelHeight);

                return new CaptureMetadata
                {
                    CameraMake = CaptureMetadataExtractor.NullIfEmpty(StringValue(tiff, symbols.TiffMake)),
                    CameraModel = CaptureMetadataExtractor.NullIfEmpty(StringValue(tiff, symbols.TiffModel)),
                    LensModel = CaptureMetadataExtractor.NullIfEmpty(StringValue(exif, symbols.ExifLensModel))
                                ?? CaptureMetadataExtractor.NullIfEmpty(StringValue(exifAux, symbols.ExifLensModel)),
                    FocalLengthMm = PositiveOrNull(NumberValue(exif, symbols.ExifFocalLength)),
                    Aperture = PositiveOrNull(NumberValue(exif, symbols.ExifFNumber)),
                    Iso = PositiveOrNull(isoSpeed) is { } iso ? (int)Math.Round(iso) : null,
                    ExposureTimeSeconds = PositiveOrNull(NumberValue(exif, symbols.ExifExposureTime)),
                    DateTaken = CaptureMetadataExtractor.ParseExifDateTime(
                        StringValue(exif, symbols.ExifDateTimeOriginal)),
                    GpsLatitude = SignedDegrees(NumberValue(gps, symbols.GpsLatitude),
                        StringValue(gps, symbols.GpsLatitudeRef), "S"),
                    GpsLongitude = SignedDegrees(NumberValue(gps, symbols.GpsLongitude),
                        StringValue(gps, symbols.GpsLongitudeRef), "W"),
                    PixelWidth = PositiveOrNull(pixelWidth) is { } width ? (int)width : null,
                    PixelHeight = PositiveOrNull(pixelHeight) is { } height ? (int)height : null,
                };
            }
            finally
            {
                CFRelease(properties);
            }
        }

        /// <summary>
        /// Returns the string for key only when the value exists and is a CFString, and null for a
        /// zero dictionary, a zero key or another value type.
        /// </summary>
        private static string? StringValue(nint dict, nint key)
        {
            if (dict == 0 || key == 0)
            {
                return null;
            }

            var value = CFDictionaryGetValue(dict, key);
            // The type check ensures ReadString is only called on a CFString.
            if (value == 0 || CFGetTypeID(value) != CFStringGetTypeID())
            {
                return null;
            }

            return ReadString(value);
        }

        private static double? NumberValue(nint dict, nint key)
        {
            if (dict == 0 || key == 0)
            {
                return null;
            }

            // Only a CFNumber is read; an absent or non-numeric value gives null.
            var value = CFDictionaryGetValue(dict, key);
            return value == 0 || CFGetTypeID(value) != CFNumberGetTypeID()
                ? null
                : ReadNumber(value);
        }

        /// <summary>ISO and a few other EXIF values are a one-element CFArray, not a bare CFNumber.</summary>
        private static double? FirstNumberValue(nint dict, nint key)
        {
            if (dict == 0 || key == 0)
            {
                return null;
            }

            var value = CFDictionaryGetValue(dict, key);
            if (value == 0)
            {
                return null;
            }

            if (CFGetTypeID(value) == CFArrayGetTypeID())
            {
                // An empty array holds no reading.
                return CFArrayGetCount(value) <= 0
                    ? null
                    : ReadNumber(CFArrayGetValueAtIndex(value, 0));
            }

            return CFGetTypeID(value) == CFNumberGetTypeID() ? ReadNumber(value) : null;
        }

        /// <summary>
        /// A failed conversion gives 0, which PositiveOrNull later treats as absent for every field
        /// read this way.
        /// </summary>
        private static double ReadNumber(nint number) =>
            CFNumberGetValue(number, NumberDouble, out var value) ? value : 0;

        private static string? ReadString(nint text)
        {
            // One UTF-16 unit takes at most three UTF-8 bytes, plus the terminating NUL.
            var bufferLength = (int)CFStringGetLength(text) * 3 + 1;
            Span<byte> buffer = new byte[bufferLength];
            // CFStringGetCString returns false when the text cannot be converted or does not fit,
            // and the value is then treated as absent.
            if (!CFStringGetCString(text, buffer, bufferLength, Utf8))
            {
                return null;
            }

            // The C string ends at the first NUL; the rest of the buffer is not part of it.
            var terminator = buffer.IndexOf((byte)0);
            return Encoding.UTF8.GetString(buffer[..(terminator >= 0 ? terminator : bufferLength)]);
        }

        /// <summary>
        /// For example, 33.9 with reference "S" gives -33.9 for latitude, while any other or
        /// missing reference keeps it positive; a missing value stays null.
        /// </summary>
        private static double? SignedDegrees(double? value, string? reference, string negativeReference) =>
            value is { } degrees
                ? reference == negativeReference ? -degrees : degrees
                : null;

        /// <summary>
        /// Zero, negative and null all map to null.
        /// </summary>
        private static double? PositiveOrNull(double? value) => value is > 0 ? value : null;

        /// <summary>
        /// Releases the source reference taken in Open; Decode and ReadMetadata call it once
        /// through their using declarations.
        /// </summary>
        public void Dispose() => CFRelease(_handle);
    }

    /// <summary>
    /// A JPEG byte array paired with the long edge of the image it encodes, which Decode compares
    /// against the request.
    /// </summary>
    private sealed record JpegPicture(byte[] Bytes, int LongEdge);

    /// <summary>
    /// Holds the dereferenced values of exported CoreFoundation and ImageIO globals: the dictionary
    /// keys, kCFBooleanTrue and the two callback table addresses, all needed as raw pointers for
    /// the P/Invoke calls.
    /// </summary>
    private sealed class Symbols
    {
        internal required nint True { get; init; }
        internal required nint ThumbnailFromImageIfAbsent { get; init; }
        internal required nint ThumbnailFromImageAlways { get; init; }
        internal required nint ThumbnailMaxPixelSize { get; init; }
        internal required nint ThumbnailWithTransform { get; init; }
        internal required nint LossyCompressionQuality { get; init; }

        internal required nint PixelWidth { get; init; }
        internal required nint PixelHeight { get; init; }
        internal required nint ExifDictionary { get; init; }
        internal required nint ExifAuxDictionary { get; init; }
        internal required nint TiffDictionary { get; init; }
        internal required nint GpsDictionary { get; init; }

        internal required nint ExifDateTimeOriginal { get; init; }
        internal required nint ExifFNumber { get; init; }
        internal required nint ExifExposureTime { get; init; }
        internal required nint ExifIsoSpeedRatings { get; init; }
        internal required nint ExifFocalLength { get; init; }
        internal required nint ExifLensModel { get; init; }
        internal required nint TiffMake { get; init; }
        internal required nint TiffModel { get; init; }
        internal required nint GpsLatitude { get; init; }
        internal required nint GpsLatitudeRef { get; init; }
        internal required nint GpsLongitude { get; init; }
        internal required nint GpsLongitudeRef { get; init; }

        internal required nint TypeDictionaryKeyCallBacks { get; init; }
        internal required nint TypeDictionaryValueCallBacks { get; init; }

        /// <summary>
        /// A missing library or export throws here; because Loaded uses the default Lazy mode, the
        /// same exception is thrown again on every later access.
        /// </summary>
        internal static Symbols Load()
        {
            var coreFoundation = NativeLibrary.Load(CoreFoundationPath);
            var imageIO = NativeLibrary.Load(ImageIOPath);

            // The returned handle is not kept; only CoreFoundation and ImageIO exports are read
            // below.
            NativeLibrary.Load(CoreGraphicsPath);

            return new Symbols
            {
                True = Constant(coreFoundation, "kCFBooleanTrue"),

                ThumbnailFromImageIfAbsent = Constant(imageIO, "kCGImageSourceCreateThumbnailFromImageIfAbsent"),
                ThumbnailFromImageAlways = Constant(imageIO, "kCGImageSourceCreateThumbnailFromImageAlways"),
                ThumbnailMaxPixelSize = Constant(imageIO, "kCGImageSourceThumbnailMaxPixelSize"),
                ThumbnailWithTransform = Constant(imageIO, "kCGImageSourceCreateThumbnailWithTransform"),
                LossyCompressionQuality = Constant(imageIO, "kCGImageDestinationLossyCompressionQuality"),

                PixelWidth = Constant(imageIO, "kCGImagePropertyPixelWidth"),
                PixelHeight = Constant(imageIO, "kCGImagePropertyPixelHeight"),
                ExifDictionary = Constant(imageIO, "kCGImagePropertyExifDictionary"),
                ExifAuxDictionary = Constant(imageIO, "kCGImagePropertyExifAuxDictionary"),
                TiffDictionary = Constant(imageIO, "kCGImagePropertyTIFFDictionary"),
                GpsDictionary = Constant(imageIO, "kCGImagePropertyGPSDictionary"),

                ExifDateTimeOriginal = Constant(imageIO, "kCGImagePropertyExifDateTimeOriginal"),
                ExifFNumber = Constant(imageIO, "kCGImagePropertyExifFNumber"),
                ExifExposureTime = Constant(imageIO, "kCGImagePropertyExifExposureTime"),
                ExifIsoSpeedRatings = Constant(imageIO, "kCGImagePropertyExifISOSpeedRatings"),
                ExifFocalLength = Constant(imageIO, "kCGImagePropertyExifFocalLength"),
                ExifLensModel = Constant(imageIO, "kCGImagePropertyExifLensModel"),
                TiffMake = Constant(imageIO, "kCGImagePropertyTIFFMake"),
                TiffModel = Constant(imageIO, "kCGImagePropertyTIFFModel"),
                GpsLatitude = Constant(imageIO, "kCGImagePropertyGPSLatitude"),
                GpsLatitudeRef = Constant(imageIO, "kCGImagePropertyGPSLatitudeRef"),
                GpsLongitude = Constant(imageIO, "kCGImagePropertyGPSLongitude"),
                GpsLongitudeRef = Constant(imageIO, "kCGImagePropertyGPSLongitudeRef"),

                // The callback tables are passed by address, so the export itself is the value.
                TypeDictionaryKeyCallBacks = NativeLibrary.GetExport(coreFoundation, "kCFTypeDictionaryKeyCallBacks"),
                TypeDictionaryValueCallBacks = NativeLibrary.GetExport(coreFoundation,
                    "kCFTypeDictionaryValueCallBacks"),
            };
        }

        /// <summary>
        /// GetExport returns the address of the global variable, and ReadIntPtr reads the CF object
        /// pointer stored there, which is the value the APIs expect.
        /// </summary>
        private static nint Constant(nint library, string name) =>
            Marshal.ReadIntPtr(NativeLibrary.GetExport(library, name));
    }
}

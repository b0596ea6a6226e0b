namespace ZalviRel.Core.Media;

/// <summary>
/// Pragmatic subset of "what the camera / editing app recorded" that the ingest
/// pipeline actually surfaces. Photo fields come from ExifTool
/// (<c>exif.exe -j</c>); video fields come from ffprobe.
/// </summary>
/// <remarks>
/// Every field is nullable — ExifTool omits keys for tags it can't find, and
/// not every camera writes every tag. Lens identification in particular is
/// spotty: LensModel and LensMake are absent on plenty of files even from
/// modern Fujifilm bodies, which is why FocalLength + FNumber also need to be
/// surfaced — they're the only reliable lens-distinguishing signal.
/// </remarks>
public sealed record CaptureMetadata
{
    /// <summary>EXIF <c>Make</c>.</summary>
    public string? CameraMake { get; init; }

    /// <summary>EXIF <c>Model</c>.</summary>
    public string? CameraModel { get; init; }

    /// <summary>EXIF <c>LensModel</c>. Often missing — surface with a caveat.</summary>
    public string? LensModel { get; init; }

    /// <summary>EXIF <c>FocalLength</c>, in millimetres.</summary>
    public double? FocalLengthMm { get; init; }

    /// <summary>EXIF <c>FNumber</c> (aperture, f-stop).</summary>
    public double? Aperture { get; init; }

    /// <summary>EXIF <c>ISO</c>.</summary>
    public int? Iso { get; init; }

    /// <summary>EXIF <c>ExposureTime</c>, in seconds (e.g. 0.005 for 1/200s).</summary>
    public double? ExposureTimeSeconds { get; init; }

    /// <summary>EXIF <c>DateTimeOriginal</c>.</summary>
    public DateTime? DateTaken { get; init; }

    /// <summary>Derived from EXIF <c>Flash</c> (bit 0 = fired).</summary>
    public bool? FlashFired { get; init; }

    /// <summary>Derived from EXIF <c>WhiteBalance</c> (0 = auto, 1 = manual).</summary>
    public string? WhiteBalance { get; init; }

    /// <summary>Derived from EXIF <c>ColorSpace</c> (1 = sRGB, 65535 = uncalibrated/wide gamut).</summary>
    public string? ColorSpace { get; init; }

    /// <summary>EXIF <c>GPSLatitude</c>, decimal degrees.</summary>
    public double? GpsLatitude { get; init; }

    /// <summary>EXIF <c>GPSLongitude</c>, decimal degrees.</summary>
    public double? GpsLongitude { get; init; }

    // Video — ffprobe.

    /// <summary>ffprobe video codec name, e.g. <c>vp9</c>, <c>hevc</c>.</summary>
    public string? VideoCodec { get; init; }

    /// <summary>ffprobe average frame rate, fps.</summary>
    public double? FrameRate { get; init; }

    public TimeSpan? Duration { get; init; }

    /// <summary>The size as displayed, after the file's orientation is applied.</summary>
    public int? PixelWidth { get; init; }

    public int? PixelHeight { get; init; }

    // From the XMP sidecar, when there is one.

    public int? Rating { get; init; }

    public string? ColorLabel { get; init; }

    public IReadOnlyList<string> Keywords { get; init; } = [];

    /// <summary>Shared empty record — every asset has one, even when ExifTool returned nothing.</summary>
    public static readonly CaptureMetadata Empty = new();
}

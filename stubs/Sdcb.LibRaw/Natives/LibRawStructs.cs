// Stands in for Sdcb.LibRaw, which the NuGet registry does not serve; the work is handed on to Magick.NET.
// These carry the metadata that RawContext reads from the file's EXIF through Magick.NET.
namespace Sdcb.LibRaw.Natives;

public struct LibRawImageParams
{
    public string? Make;
    public string? Model;
}

public struct LibRawImageOtherParams
{
    public float IsoSpeed;
    /// <summary>Exposure time in seconds.</summary>
    public float Shutter;
    /// <summary>F-number.</summary>
    public float Aperture;
    /// <summary>Focal length in millimetres.</summary>
    public float FocalLength;
    /// <summary>Capture time in Unix seconds, the EXIF local time read as this machine's local time; 0 when unknown.</summary>
    public long Timestamp;
    public LibRawGps ParsedGPS;
}

public struct LibRawGps
{
    public float LatitudeDegrees;
    public float LatitudeMinutes;
    public float LatitudeSeconds;
    public float LongitudeDegrees;
    public float LongitudeMinutes;
    public float LongitudeSeconds;
    /// <summary>ASCII 'N' or 'S'.</summary>
    public byte LatitudeReference;
    /// <summary>ASCII 'E' or 'W'.</summary>
    public byte LongitudeReference;
    /// <summary>Nonzero when both coordinates were read.</summary>
    public byte GPSParsed;
}

public struct LibRawLensInfo
{
    /// <summary>Lens model from the EXIF LensModel tag.</summary>
    public string? Lens;
    public LibRawMakerNotesLens MakerNotes;
}

public struct LibRawMakerNotesLens
{
    /// <summary>Lens name from the maker notes; this stand-in does not parse maker notes, so it stays null.</summary>
    public string? Lens;
}

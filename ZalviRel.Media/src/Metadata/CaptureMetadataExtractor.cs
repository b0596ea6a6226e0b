/*
 * Reads capture metadata for one source file and then overlays editorial fields from a matching
 * sidecar. ExtractAsync first reads the file itself. Videos go through ffprobe JSON. Non-raw
 * stills go through ImageMagick EXIF. Raw stills go through the macOS platform reader on macOS and
 * LibRaw elsewhere. Any failure other than cancellation is logged and becomes
 * CaptureMetadata.Empty, yet sidecar merging still runs afterwards. GPS values are turned into
 * signed decimal degrees, and pixel sizes are reported as displayed, so rotation and sample aspect
 * ratio are applied.
 */
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Media;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Media.Platform;
using ZalviRel.Media.Videos;
using ImageMagick;
using Microsoft.Extensions.Logging;
using Sdcb.LibRaw;
using Sdcb.LibRaw.Natives;

namespace ZalviRel.Media.Metadata;

/// <summary>
/// Extracts still and video capture metadata.
/// </summary>
public sealed partial class CaptureMetadataExtractor : ICaptureMetadataExtractor
{
	/// <summary>
	/// Upper bound handed to every ffprobe run through FfmpegTools.CaptureAsync.
	/// </summary>
	private static readonly TimeSpan FfprobeTimeout = TimeSpan.FromSeconds(15);

	private ISettingsRepository settings;
	private ILogger<CaptureMetadataExtractor> logger;

	public CaptureMetadataExtractor(ISettingsRepository settings, ILogger<CaptureMetadataExtractor> logger)
	{
		this.settings = settings;
		this.logger = logger;
	}

	public async Task<CaptureMetadata> ExtractAsync(string sourcePath, AssetMediaType mediaType, CancellationToken cancellationToken = default)
	{
		CaptureMetadata metadata = await ExtractFromFileAsync(sourcePath, mediaType, cancellationToken);
		// Merging happens after extraction, so sidecar rating, label and keywords apply even when
		// file extraction returned Empty.
		return MergeSidecar(metadata, sourcePath);
	}

	private async Task<CaptureMetadata> ExtractFromFileAsync(string sourcePath, AssetMediaType mediaType, CancellationToken cancellationToken)
	{
		try
		{
			// Video is decided by the caller's media type, while stills are split into raw and
			// processed by MediaFileTypes.IsRawPhoto on the path.
			if (mediaType == AssetMediaType.Video)
				return await ExtractVideoMetadataAsync(sourcePath, cancellationToken);
			if (!MediaFileTypes.IsRawPhoto(sourcePath))
				return ExtractProcessedPhotoMetadata(sourcePath);
			return OperatingSystem.IsMacOS()
				? MacImageIO.ReadMetadata(sourcePath)
				: ExtractRawMetadata(sourcePath);
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			// The filter above lets cancellation propagate to the caller, while every other
			// exception is logged here and turned into empty metadata.
			LogExtractionFailed(sourcePath, exception);
			return CaptureMetadata.Empty;
		}
	}

	private static CaptureMetadata MergeSidecar(CaptureMetadata metadata, string sourcePath)
	{
		string? sidecarPath = XmpSidecarReader.FindSidecar(sourcePath);
		if (sidecarPath is null)
			return metadata;
		XmpSidecarData sidecar = XmpSidecarReader.Read(sidecarPath);
		// This tests identity with the shared Empty instance, not record equality, so only that
		// exact instance skips the merge.
		if (ReferenceEquals(sidecar, XmpSidecarData.Empty))
			return metadata;
		// All three fields are overwritten, so a null sidecar rating replaces whatever the file
		// supplied.
		return metadata with
		{
			Rating = sidecar.Rating,
			ColorLabel = sidecar.ColorLabel,
			Keywords = sidecar.Keywords
		};
	}

	private static CaptureMetadata ExtractRawMetadata(string sourcePath)
	{
		using RawContext raw = RawContext.OpenFile(sourcePath);
		LibRawImageParams summary = raw.ImageParams;
		LibRawImageOtherParams other = raw.ImageOtherParams;
		LibRawLensInfo lens = raw.LensInfo;
		double? latitude = null;
		double? longitude = null;
		// GPS is read only when LibRaw flags it as parsed. The reference bytes are cast to chars,
		// and either case of S or W negates the value.
		if (other.ParsedGPS.GPSParsed != 0)
		{
			double degrees = other.ParsedGPS.LatitudeDegrees;
			double minutes = other.ParsedGPS.LatitudeMinutes;
			double seconds = other.ParsedGPS.LatitudeSeconds;
			char reference = (char)other.ParsedGPS.LatitudeReference;
			bool negative = reference is 'S' or 's';
			latitude = ToDecimalDegrees(degrees, minutes, seconds, negative);

			degrees = other.ParsedGPS.LongitudeDegrees;
			minutes = other.ParsedGPS.LongitudeMinutes;
			seconds = other.ParsedGPS.LongitudeSeconds;
			reference = (char)other.ParsedGPS.LongitudeReference;
			negative = reference is 'W' or 'w';
			longitude = ToDecimalDegrees(degrees, minutes, seconds, negative);
		}
		// Zero or negative LibRaw numbers mean absent and become null. The Unix timestamp is
		// shifted to machine local time, then its kind is dropped to Unspecified, which matches
		// EXIF local times from ParseExifDateTime.
		return new CaptureMetadata
		{
			CameraMake = NullIfEmpty(summary.Make),
			CameraModel = NullIfEmpty(summary.Model),
			LensModel = NullIfEmpty(lens.Lens) ?? NullIfEmpty(lens.MakerNotes.Lens),
			FocalLengthMm = other.FocalLength > 0 ? other.FocalLength : null,
			Aperture = other.Aperture > 0 ? other.Aperture : null,
			Iso = other.IsoSpeed > 0 ? (int)Math.Round(other.IsoSpeed) : null,
			ExposureTimeSeconds = other.Shutter > 0 ? other.Shutter : null,
			DateTaken = other.Timestamp > 0
				? DateTime.SpecifyKind(DateTimeOffset.FromUnixTimeSeconds(other.Timestamp).LocalDateTime, DateTimeKind.Unspecified)
				: null,
			GpsLatitude = latitude,
			GpsLongitude = longitude,
			PixelWidth = raw.Width > 0 ? raw.Width : null,
			PixelHeight = raw.Height > 0 ? raw.Height : null
		};
	}

	private static CaptureMetadata ExtractProcessedPhotoMetadata(string sourcePath)
	{
		using MagickImage image = new();
		// Ping reads the header and profiles without decoding pixels.
		image.Ping(sourcePath);
		Orientation orientation = image.Orientation;
		// These four orientations store the image turned a quarter turn, so the sizes are swapped.
		// For example, a 6000x4000 frame tagged RightTop reports 4000 wide and 6000 high.
		bool rotated = orientation is Orientation.LeftTop or Orientation.RightTop
			or Orientation.LeftBottom or Orientation.RightBottom;
		int width = (int)(rotated ? image.Height : image.Width);
		int height = (int)(rotated ? image.Width : image.Height);
		IExifProfile? profile = image.GetExifProfile();
		if (profile is null)
			return new CaptureMetadata { PixelWidth = width, PixelHeight = height };

		// Flash bit 0 marks whether the flash fired. White balance and color space map only the
		// listed codes, and any other code becomes null.
		ushort? flash = profile.GetValue(ExifTag.Flash)?.Value;
		ushort? whiteBalance = profile.GetValue(ExifTag.WhiteBalance)?.Value;
		ushort? colorSpace = profile.GetValue(ExifTag.ColorSpace)?.Value;
		return new CaptureMetadata
		{
			CameraMake = NullIfEmpty(profile.GetValue(ExifTag.Make)?.Value),
			CameraModel = NullIfEmpty(profile.GetValue(ExifTag.Model)?.Value),
			LensModel = NullIfEmpty(profile.GetValue(ExifTag.LensModel)?.Value)
				?? NullIfEmpty(profile.GetValue(ExifTag.LensMake)?.Value),
			FocalLengthMm = profile.GetValue(ExifTag.FocalLength)?.Value.ToDouble(),
			Aperture = profile.GetValue(ExifTag.FNumber)?.Value.ToDouble(),
			Iso = ReadIso(profile),
			ExposureTimeSeconds = profile.GetValue(ExifTag.ExposureTime)?.Value.ToDouble(),
			DateTaken = ParseExifDateTime(profile.GetValue(ExifTag.DateTimeOriginal)?.Value),
			FlashFired = flash.HasValue ? (flash.Value & 0x1) != 0 : null,
			WhiteBalance = whiteBalance switch
			{
				0 => "Auto",
				1 => "Manual",
				_ => null
			},
			ColorSpace = colorSpace switch
			{
				1 => "sRGB",
				65535 => "Uncalibrated",
				_ => null
			},
			GpsLatitude = ToDecimalDegrees(
				profile.GetValue(ExifTag.GPSLatitude)?.Value,
				profile.GetValue(ExifTag.GPSLatitudeRef)?.Value),
			GpsLongitude = ToDecimalDegrees(
				profile.GetValue(ExifTag.GPSLongitude)?.Value,
				profile.GetValue(ExifTag.GPSLongitudeRef)?.Value),
			PixelWidth = width,
			PixelHeight = height
		};
	}

	private async Task<CaptureMetadata> ExtractVideoMetadataAsync(string sourcePath, CancellationToken cancellationToken)
	{
		string ffprobe = await FfmpegTools.ResolveFfprobePathAsync(settings, cancellationToken);
		// Asks for quiet JSON holding only stream codec, rate, size, aspect ratio, rotation side
		// data and the container duration.
		List<string> arguments =
		[
			"-v", "quiet", "-print_format", "json",
			"-show_entries", "stream=codec_name,codec_type,r_frame_rate,width,height,sample_aspect_ratio:" +
				"stream_side_data=rotation:format=duration", sourcePath
		];
		ProcessCapture? result = await FfmpegTools.CaptureAsync(ffprobe, arguments, FfprobeTimeout, cancellationToken);
		// A missing capture or a nonzero exit yields Empty without logging, and the file is not
		// retried.
		if (result is null || result.ExitCode != 0)
			return CaptureMetadata.Empty;
		return ParseFfprobeOutput(result.StandardOutput);
	}

	// Decodes ffprobe's JSON output into the neutral metadata carrier.
	internal static CaptureMetadata ParseFfprobeOutput(string json)
	{
		using JsonDocument document = JsonDocument.Parse(json);
		JsonElement root = document.RootElement;
		TimeSpan? duration = null;
		// Duration comes from the format section. It is discarded if no streams array or no video
		// stream follows.
		if (root.TryGetProperty("format", out JsonElement format))
		{
			double? seconds = VideoProbeService.ParseSeconds(VideoProbeService.Text(format, "duration"));
			if (seconds is { } value)
				duration = TimeSpan.FromSeconds(value);
		}
		if (!root.TryGetProperty("streams", out JsonElement streams))
			return CaptureMetadata.Empty;
		// The first stream whose codec_type is video wins, and audio and other streams are
		// skipped.
		foreach (JsonElement stream in streams.EnumerateArray())
		{
			if (!stream.TryGetProperty("codec_type", out JsonElement type) || type.GetString() != "video")
				continue;
			string? codec = stream.TryGetProperty("codec_name", out JsonElement codecElement)
				? codecElement.GetString() : null;
			double? fps = VideoProbeService.ParseRational(VideoProbeService.Text(stream, "r_frame_rate"));
			int? width = stream.TryGetProperty("width", out JsonElement widthElement) && widthElement.TryGetInt32(out int parsedWidth)
				? parsedWidth : null;
			int? height = stream.TryGetProperty("height", out JsonElement heightElement) && heightElement.TryGetInt32(out int parsedHeight)
				? parsedHeight : null;
			(width, height) = DisplayedSize(stream, width, height);
			return new CaptureMetadata
			{
				VideoCodec = NullIfEmpty(codec),
				FrameRate = fps,
				PixelWidth = width,
				PixelHeight = height,
				Duration = duration
			};
		}
		return CaptureMetadata.Empty;
	}

	private static PixelSize DisplayedSize(JsonElement stream, int? storedWidth, int? storedHeight)
	{
		// If either stored dimension is missing, both are returned unchanged with no aspect or
		// rotation correction.
		if (storedWidth is not { } width || storedHeight is not { } height)
			return new PixelSize(storedWidth, storedHeight);
		string? ratio = VideoProbeService.Text(stream, "sample_aspect_ratio");
		if (ratio is not null)
		{
			string[] parts = ratio.Split(':');
			// A sample aspect ratio stretches only the width. For example, 1440x1080 with 4:3
			// gives 1440*4/3 = 1920. Malformed or zero parts such as 0:1 leave the width as
			// stored.
			if (parts.Length == 2 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int horizontal)
				&& int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int vertical)
				&& horizontal > 0 && vertical > 0)
				width = (int)Math.Round(width * (double)horizontal / vertical);
		}
		if (stream.TryGetProperty("side_data_list", out JsonElement sideData)
			&& sideData.ValueKind == JsonValueKind.Array)
		{
			foreach (JsonElement entry in sideData.EnumerateArray())
			{
				// Angles within one degree of ±90 or 270 swap the sides. For example, -90 gives
				// |(90 % 180) - 90| = 0, while 180 gives 90 and keeps the sides. Only the first
				// matching entry counts.
				if (entry.TryGetProperty("rotation", out JsonElement rotation)
					&& rotation.TryGetDouble(out double angle)
					&& Math.Abs(Math.Abs(angle) % 180 - 90) < 1)
				{
					(width, height) = (height, width);
					break;
				}
			}
		}
		return new PixelSize(width, height);
	}

	// EXIF orders local date-time components as "YYYY:MM:DD HH:MM:SS".
	internal static DateTime? ParseExifDateTime(string? value)
	{
		// Only the exact pattern parses, using invariant culture, and the result has Unspecified
		// kind. For example, "2021:07:04 09:15:30" parses, while any other layout or blank text
		// gives null.
		return !string.IsNullOrWhiteSpace(value)
			&& DateTime.TryParseExact(value, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result)
			? result
			: null;
	}

	private static double? ToDecimalDegrees(Rational[]? components, string? reference)
	{
		// Requires exactly three rationals and a nonempty reference. Only uppercase S or W negate
		// the result.
		if (components is not { Length: 3 } || string.IsNullOrEmpty(reference))
			return null;
		double degrees = components[0].ToDouble();
		double minutes = components[1].ToDouble();
		double seconds = components[2].ToDouble();
		bool negative = reference is "S" or "W";
		return ToDecimalDegrees(degrees, minutes, seconds, negative);
	}

	private static double ToDecimalDegrees(double degrees, double minutes, double seconds, bool negative)
	{
		// For example, 122°25'12" W gives 122 + 25/60 + 12/3600 ≈ 122.42, which is returned as
		// -122.42.
		double value = degrees + minutes / 60 + seconds / 3600;
		return negative ? -value : value;
	}

	// Normalizes vendor string metadata.
	internal static string? NullIfEmpty(string? value)
	{
		// Blank or whitespace-only text becomes null, and anything else is trimmed.
		return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
	}

	private static int? ReadIso(IExifProfile profile)
	{
		// The first ISOSpeedRatings entry takes precedence, and the ISOSpeed tag is used only when
		// that array is missing or empty.
		ushort[]? ratings = profile.GetValue(ExifTag.ISOSpeedRatings)?.Value;
		if (ratings is { Length: >= 1 })
			return ratings[0];
		uint? speed = profile.GetValue(ExifTag.ISOSpeed)?.Value;
		return speed is { } value ? (int)value : null;
	}

	/// <summary>
	/// Lets DisplayedSize return both dimensions for tuple deconstruction at the call site.
	/// </summary>
	private sealed record PixelSize(int? Width, int? Height);

	/// <summary>
	/// The LoggerMessage attribute has the logging source generator supply this partial method's
	/// body.
	/// </summary>
	[LoggerMessage(Level = LogLevel.Warning, Message = "Capture metadata extraction failed for '{SourcePath}'.")]
	private partial void LogExtractionFailed(string sourcePath, Exception exception);
}

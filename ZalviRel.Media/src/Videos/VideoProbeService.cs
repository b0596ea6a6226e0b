/*
 * Runs ffprobe on a source file and turns its JSON output into either a bare duration or a
 * VideoProbe with frame rate, stream index, duration and sorted, unique keyframe times. Both
 * public probes go through RunFfprobeAsync, which resolves the ffprobe path from settings, builds
 * the arguments and returns standard output only on exit code zero. The static parsers then read
 * that text. A failed launch, a timeout, a nonzero exit or malformed JSON all end as null, while
 * an OperationCanceledException propagates to the caller.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using ZalviRel.Core.Media.Videos;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Media.Videos;

public sealed partial class VideoProbeService : IVideoProbeService
{
    /// <summary>
    /// Deadline for each ffprobe run. When it expires, CaptureAsync kills the process and returns
    /// null, which reaches callers as a failed probe.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(2);

    private ISettingsRepository settings;
    private ILogger<VideoProbeService> logger;

    public VideoProbeService(
        ISettingsRepository settings, ILogger<VideoProbeService> logger)
    {
        this.settings = settings;
        this.logger = logger;
    }

    public async Task<VideoProbe?> ProbeAsync(
        string sourcePath, CancellationToken cancellationToken = default)
    {
        // Requests the container duration, stream index, both frame rates and stream duration,
        // plus each packet's timestamps and flags, which ParseProbeOutput needs to find keyframes.
        var json = await RunFfprobeAsync(
            sourcePath, selectVideoStream: true,
            "format=duration:stream=index,avg_frame_rate,r_frame_rate,duration:" +
            "packet=pts_time,dts_time,flags", cancellationToken);
        return json is null ? null : ParseProbeOutput(json);
    }

    public async Task<TimeSpan?> ProbeDurationAsync(
        string sourcePath, CancellationToken cancellationToken = default)
    {
        // No stream is selected, because only the container-level duration is read.
        var json = await RunFfprobeAsync(
            sourcePath, selectVideoStream: false, "format=duration", cancellationToken);
        return json is null ? null : ParseDuration(json);
    }

    private async Task<string?> RunFfprobeAsync(
        string sourcePath, bool selectVideoStream, string showEntries,
        CancellationToken cancellationToken)
    {
        try
        {
            var ffprobePath = await FfmpegTools.ResolveFfprobePathAsync(
                settings, cancellationToken);
            var arguments = new List<string> { "-v", "error" };
            if (selectVideoStream)
            {
                arguments.Add("-select_streams");
                arguments.Add("v:0");
            }

            arguments.Add("-of");
            arguments.Add("json");
            arguments.Add("-show_entries");
            arguments.Add(showEntries);
            arguments.Add(sourcePath);
            var capture = await FfmpegTools.CaptureAsync(
                ffprobePath, arguments, Timeout, cancellationToken);
            // A null capture from a timeout or a failed start, or any nonzero exit code, yields
            // null; standard error is discarded.
            return capture is { ExitCode: 0 } ? capture.StandardOutput : null;
        }
        catch (Win32Exception)
        {
            // Raised when the executable cannot be started. This case is returned as null without
            // logging.
            return null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The filter lets OperationCanceledException escape, so cancellation is never turned
            // into a null result; every other failure is logged as a warning.
            LogProbeFailed(sourcePath, exception);
            return null;
        }
    }

    /// <summary>
    /// Malformed JSON becomes null, so both parsers treat it the same way as a missing field.
    /// </summary>
    private static JsonDocument? TryParse(string json)
    {
        try
        {
            return JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static TimeSpan? ParseDuration(string json)
    {
        // A missing format object, a missing or unparsable duration, or a value of zero or less
        // all give null; "12.5" gives 12.5 seconds.
        using var doc = TryParse(json);
        if (doc is null ||
            !doc.RootElement.TryGetProperty("format", out var format) ||
            ParseSeconds(Text(format, "duration")) is not { } seconds || seconds <= 0)
        {
            return null;
        }

        return TimeSpan.FromSeconds(seconds);
    }

    internal static VideoProbe? ParseProbeOutput(string json)
    {
        using var doc = TryParse(json);
        if (doc is null)
        {
            return null;
        }

        var root = doc.RootElement;
        // No streams array, or an empty one because the file has no first video stream, means
        // there is nothing to probe.
        if (!root.TryGetProperty("streams", out var streams) ||
            streams.ValueKind != JsonValueKind.Array || streams.GetArrayLength() == 0)
        {
            return null;
        }

        var stream = streams[0];
        // A missing or non-integer index falls back to 0.
        var index = stream.TryGetProperty("index", out var indexElement)
            && indexElement.TryGetInt32(out var parsedIndex) ? parsedIndex : 0;

        // avg_frame_rate is tried first. For example, "0/0" fails to parse and falls through to
        // r_frame_rate, and "30000/1001" gives about 29.97. If both fail, FrameRate stays null.
        double? frameRate = ParseRational(Text(stream, "avg_frame_rate"))
            ?? ParseRational(Text(stream, "r_frame_rate"));

        // ffprobe is invoked with -select_streams v:0, so every packet belongs to the
        // probed video stream; the flags guard keeps K rows only.
        var keyframes = new List<double>();
        if (root.TryGetProperty("packets", out var packets) &&
            packets.ValueKind == JsonValueKind.Array)
        {
            foreach (var packet in packets.EnumerateArray())
            {
                var flags = Text(packet, "flags");
                // The list pattern keeps only flags whose first character is K, such as "K__".
                // Null, empty or "__D" flags are skipped.
                if (flags is not ['K', ..])
                {
                    continue;
                }

                // The pts time is preferred; the dts time is used only when the pts time
                // does not parse.
                if (ParseSeconds(Text(packet, "pts_time")) is { } keyframe)
                {
                    keyframes.Add(keyframe);
                }
                else if (ParseSeconds(Text(packet, "dts_time")) is { } fallback)
                {
                    // A keyframe packet where neither time parses is dropped.
                    keyframes.Add(fallback);
                }
            }
        }

        // With no keyframe time at all, no probe is returned, even if duration and frame rate were
        // read.
        if (keyframes.Count == 0)
        {
            return null;
        }

        // Sorting lets Dedupe compare neighbours only; times 2.0, 0.0, 2.0 become 0.0, 2.0.
        keyframes.Sort();
        var deduplicated = Dedupe(keyframes);

        // A default JsonElement is not an object, so Text returns null for it and a missing format
        // falls through to the stream duration.
        var format = root.TryGetProperty("format", out var formatElement)
            ? formatElement : default;
        double duration;
        // The container duration wins, then the stream duration, then the last keyframe time. With
        // neither duration present, keyframes 0, 2, 4 give 4 seconds.
        if (ParseSeconds(Text(format, "duration")) is { } formatDuration)
        {
            duration = formatDuration;
        }
        else if (ParseSeconds(Text(stream, "duration")) is { } streamDuration)
        {
            duration = streamDuration;
        }
        else
        {
            duration = deduplicated[^1];
        }

        return new VideoProbe
        {
            Duration = TimeSpan.FromSeconds(duration),
            FrameRate = frameRate,
            VideoStreamIndex = index,
            KeyframeTimesSeconds = deduplicated
        };
    }

    /// <summary>
    /// Expects ascending input and removes only exact repeats, so 1.0 and 1.0000001 both stay.
    /// </summary>
    private static List<double> Dedupe(List<double> sorted)
    {
        var result = new List<double>(sorted.Count);
        foreach (var value in sorted)
        {
            if (result.Count == 0 || result[^1] != value)
            {
                result.Add(value);
            }
        }

        return result;
    }

    internal static string? Text(JsonElement element, string property)
    {
        // Non-object elements, absent properties and properties holding JSON numbers or null all
        // give null.
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty(property, out var value)
            || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return value.GetString();
    }

    /// <summary>
    /// Invariant culture keeps the decimal point independent of the machine locale. Text such as
    /// "N/A" gives null.
    /// </summary>
    internal static double? ParseSeconds(string? value) =>
        value is not null
        && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
            ? seconds
            : null;

    /// <summary>
    /// A plain "25" parses as a scalar. "0/0" gives null, because the whole text is not a number
    /// either.
    /// </summary>
    internal static double? ParseRational(string? value)
    {
        if (value is null)
        {
            return null;
        }

        var parts = value.Split('/');
        // A fraction is accepted only when both operands parse and the divisor is non-zero;
        // anything else falls through to the plain-scalar parse below.
        if (parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var numerator)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var denominator)
            && denominator != 0)
        {
            return numerator / denominator;
        }

        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var scalar)
            ? scalar
            : null;
    }

    /// <summary>
    /// Source-generated logging; the exception is attached to the warning entry rather than
    /// formatted into the message.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Video probe failed for '{SourcePath}'.")]
    private partial void LogProbeFailed(string sourcePath, Exception exception);
}

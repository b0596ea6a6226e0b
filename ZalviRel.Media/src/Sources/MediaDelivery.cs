using ZalviRel.Core.Models.Assets;
using ZalviRel.Interfaces.Repositories;

namespace ZalviRel.Media.Sources;

/// <summary>Generation throttle and content types for media delivery.</summary>
public static class MediaDelivery
{
    /// <summary>How many thumbnail/preview generations run at once; generation past this limit
    /// waits its turn.</summary>
    private static readonly SemaphoreSlim GenerationSlots = new(2);

    public static async Task<T> ThrottleAsync<T>(Func<Task<T>> generate, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(generate);

        // Cancellation while waiting throws before a slot is taken, so Release is never reached
        // for an unacquired slot.
        await GenerationSlots.WaitAsync(cancellationToken);
        try
        {
            return await generate();
        }
        finally
        {
            // Released even when generate throws, so a failed generation never leaks one of the
            // two slots.
            GenerationSlots.Release();
        }
    }

    /// <summary>The file of an audio asset on this machine, with its content type; null for any
    /// other asset, or when the file is not here.</summary>
    public static async Task<RecordingFile?> FindRecordingAsync(Asset? asset, ISettingsRepository settings,
        CancellationToken cancellationToken = default)
    {
        if (asset is not Audio || await SourceRoots.ResolveAsync(settings, null, asset.StorageLocation, asset.ArchiveTargetId,
                asset.RelativePath, cancellationToken) is not { } root)
        {
            return null;
        }

        var path = Path.Combine(root, asset.RelativePath!.Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(path) ? new RecordingFile(path, AudioContentType(Path.GetExtension(path))) : null;
    }

    /// <summary>
    /// Extensions include the leading dot; matching is case-insensitive, and unknown ones are
    /// served as a generic binary stream.
    /// </summary>
    internal static string AudioContentType(string extension) => extension.ToLowerInvariant() switch
    {
        ".wav" => "audio/wav",
        ".mp3" => "audio/mpeg",
        ".m4a" => "audio/mp4",
        ".flac" => "audio/flac",
        ".aif" or ".aiff" => "audio/aiff",
        _ => "application/octet-stream"
    };
}

/// <summary>A recording's path and the content type to serve it as.</summary>
public sealed record RecordingFile(string Path, string ContentType);

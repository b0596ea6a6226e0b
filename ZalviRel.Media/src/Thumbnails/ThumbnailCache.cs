namespace ZalviRel.Media.Thumbnails;
using System.IO;

/// <summary>Locates cache files without owning any generation work. Platform workers write the files.</summary>
public static class ThumbnailCache
{
    /// <summary>
    /// Requires exactly 32 lowercase hex characters. Uppercase characters are rejected, so callers
    /// must normalise the hash first.
    /// </summary>
    public static bool IsValidHash(string? contentHash) => contentHash is { Length: 32 } && contentHash.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    public static string BuildPath(string cacheRoot, string contentHash) =>
        IsValidHash(contentHash)
            ? Path.Combine(cacheRoot, contentHash[..2], contentHash + ".jpg")
            : throw new ArgumentException($"'{contentHash}' is not a valid content hash.", nameof(contentHash));

    /// <summary>How long an unreadable file stays unreadable. Long, because it almost never changes; bounded, because codecs do ship.</summary>
    public static readonly TimeSpan FailureMarkerLifetime = TimeSpan.FromDays(30);

    /// <summary>When this process's decoders were deployed. A marker older than this was written before they arrived.</summary>
    private static readonly DateTime DecodersInstalledUtc = ReadInstallTime();

    /// <summary>
    /// The release install time, not the process start time. Measured from the process, a marker written one second after
    /// a deploy would look newer and survive it.
    /// </summary>
    private static DateTime ReadInstallTime()
    {
        foreach (var location in new[] { typeof(ThumbnailCache).Assembly.Location, System.Environment.ProcessPath })
        {
            try
            {
                // The first readable location wins. An empty Assembly.Location is skipped and the
                // process path is tried instead.
                if (!string.IsNullOrEmpty(location) && File.Exists(location))
                    return File.GetLastWriteTimeUtc(location);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Try the next file.
            }
        }
        // MinValue means every marker counts as newer than the install, so only the 30-day
        // lifetime can expire it.
        return DateTime.MinValue;
    }

    /// <summary>
    /// The marker sits next to the cached image and differs only in extension, which ties it to the
    /// same hash.
    /// </summary>
    public static string BuildFailureMarkerPath(string cacheRoot, string contentHash) =>
        Path.ChangeExtension(BuildPath(cacheRoot, contentHash), ".unsupported");

    /// <summary>
    /// A fresh marker means the decoder refused this exact content before. Decoders may improve later, so the answer
    /// expires rather than lives forever.
    /// </summary>
    public static bool IsMarkedUnsupported(string cacheRoot, string contentHash, DateTime utcNow)
    {
        // An invalid hash is never marked, and this check keeps BuildPath from throwing.
        if (!IsValidHash(contentHash))
            return false;
        var marker = new FileInfo(BuildFailureMarkerPath(cacheRoot, contentHash));
        return marker.Exists
            && utcNow - marker.LastWriteTimeUtc < FailureMarkerLifetime
            // A marker older than the installed decoders no longer counts.
            && marker.LastWriteTimeUtc > DecodersInstalledUtc;
    }

    public static void MarkUnsupported(string cacheRoot, string contentHash, string reason)
    {
        var marker = BuildFailureMarkerPath(cacheRoot, contentHash);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            // The reason text is informational only; only the marker's existence and write time
            // are read.
            File.WriteAllText(marker, reason);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Losing this only means retrying next time.
        }
    }
}

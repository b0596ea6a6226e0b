namespace ZalviRel.Core.Archive;

/// <summary>
/// The marker that makes a drive findable across reboots, volume relabels, and letter changes:
/// a small file at the volume's root holding the volume's unique id.
/// </summary>
public static class ArchiveVolumeId
{
    /// <summary>
    /// Returns null when the marker is absent, unreadable or not a Guid, so the caller treats the
    /// volume as unregistered rather than failing.
    /// </summary>
    public static Guid? TryRead(string rootPath)
    {
        var markerPath = Path.Combine(rootPath, ".zalvirel-id");
        try
        {
            // Trim tolerates a trailing newline or spaces from a hand-edited marker.
            return Guid.TryParse(File.ReadAllText(markerPath).Trim(), out var id) ? id : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes a fresh id — used when registering a volume that has none. On Windows the marker
    /// is hidden after writing.
    /// </summary>
    public static Guid Write(string rootPath)
    {
        var markerPath = Path.Combine(rootPath, ".zalvirel-id");
        // A hidden or read-only marker left from before makes WriteAllText throw on Windows;
        // clearing it first lets an existing marker be overwritten.
        TrySetAttributes(markerPath, FileAttributes.Normal);
        // Version 7 ids are time-ordered, so markers sort by when they were written.
        var id = Guid.CreateVersion7();
        File.WriteAllText(markerPath, id.ToString("D"));
        if (OperatingSystem.IsWindows())
        {
            TrySetAttributes(markerPath, FileAttributes.Hidden);
        }
        return id;
    }

    private static void TrySetAttributes(string path, FileAttributes attributes)
    {
        try
        {
            File.SetAttributes(path, attributes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The marker's attributes are cosmetic; a failure here must not fail the registration.
        }
    }
}

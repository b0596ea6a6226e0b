namespace ZalviRel.Core.Archive;

/// <summary>
/// Defaults for manual-archive-drive staging. The drive is not a Designated
/// root: it has no ContentHash-keyed store, the app only ever copies files
/// onto it as files. Its one marker identifies the drive across mounts.
/// </summary>
public static class ArchiveDefaults
{
    /// <summary>
    /// Space an archive copy keeps free beyond the bytes it copies.
    /// </summary>
    public const long FreeSpaceReserveBytes = 1L * 1024 * 1024 * 1024;

    /// <summary>
    /// Marker file at an archive drive's root: a GUID and a friendly
    /// name, written when the drive is first selected.
    /// </summary>
    public const string IdFileName = ".zalvirel-id";
}

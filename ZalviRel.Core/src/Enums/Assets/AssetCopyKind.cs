namespace ZalviRel.Core.Enums.Assets;

// What a copy is. The working copy is never a row of its own: it is the
// designation's own working root, and the catalog says where the file lies by
// the Library flag. The cloud kinds live behind their adapters as flat files.
public enum AssetCopyKind
{
    /// <summary>
    /// A copy in the designation's library root.
    /// </summary>
    Library,
    /// <summary>
    /// A copy on a manual archive drive, written as plain files.
    /// </summary>
    ArchiveDrive,
    Bucket,
    GoogleDrive,
    HostAsSource,
    HostAsDestination,
    Off,
}

namespace ZalviRel.Ingest.Inventory;

/// <summary>
/// What the inventory's folder walk leaves out beyond the scan's junk folders: the operating
/// system's and the programs' own folders, and files whose bytes are not on this machine.
/// </summary>
internal static class InventoryDefaults
{
    /// <summary>
    /// Folders of the operating system and installed programs that a walk over a whole drive or
    /// home folder never enters: the media in them belong to programs, not to shoots.
    /// </summary>
    public static IReadOnlySet<string> SystemDirectoryNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "Program Files", "Program Files (x86)", "ProgramData", "AppData", "$WinREAgent", "Recovery",
        "Applications", "System", "proc", "sys", "dev"
    };

    /// <summary>
    /// Whether a file is a cloud placeholder (OneDrive, iCloud and the like): offline, or recalled
    /// from the cloud on open or on data access, so reading it would download it first.
    /// </summary>
    public static bool IsCloudPlaceholder(FileAttributes attributes) =>
        (attributes & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0;

    /// <summary>FILE_ATTRIBUTE_RECALL_ON_OPEN, which <see cref="FileAttributes"/> does not name.</summary>
    private const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;

    /// <summary>FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS, which <see cref="FileAttributes"/> does not name.</summary>
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;
}

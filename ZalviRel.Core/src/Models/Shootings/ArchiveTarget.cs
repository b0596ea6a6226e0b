namespace ZalviRel.Core.Models.Shootings;

/// <summary>
/// The disks the server sees at its fixed discovery root — one per archive disk, or per
/// network share, or per partition on a multi-archive computer. (A partition qualifies by
/// mount path and volume GUID, because several can share one physical drive.) Populated by
/// the installer or re-discovery; stripes, safety indicators and archive reporting key on
/// these ids. Deliberately not a General <c>BaseType</c>/<c>ISoftDeletable</c> entity — a
/// target may disappear (e.g. its drive is unplugged) while its custody references remain.
/// </summary>
public class ArchiveTarget
{
    /// <summary>
    /// Does not come from BaseType, so a target has no soft-delete column and stays recorded after
    /// its drive disappears.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>Stable physical identifier — the filesystem volume GUID where the OS provides
    /// one (e.g. <c>fs://{guid}</c>, keyed by <see cref="FileLocation.SourceAddress"/>); otherwise
    /// <c>{root-name}/{fixed-folder-path}</c> on non-Windows.</summary>
    public required string Name { get; set; }

    /// <summary>First time the server saw this target.</summary>
    public DateTime RegisteredAt { get; set; }

    /// <summary>Refreshed each time archive reporting sees this target during discovery.</summary>
    public DateTime LastSeenAt { get; set; }

    /// <summary>Disk capacity in bytes, refreshed at archive check. Zero = not yet measured.</summary>
    public long CapacityBytes { get; set; }

    /// <summary>Free bytes as of the last archive check. Zero = not yet measured.</summary>
    public long FreeBytes { get; set; }
}

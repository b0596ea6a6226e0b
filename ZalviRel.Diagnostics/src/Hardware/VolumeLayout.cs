/*
 * Reduces a set of disk volumes to one entry per distinct file system and capacity. Overlay
 * volumes whose size equals a non-overlay volume's size are dropped first. Each remaining group is
 * merged into a single entry, and the results are sorted ordinally by mount point.
 */
using System.Diagnostics.CodeAnalysis;
using ZalviRel.Core.Diagnostics.Hardware;

namespace ZalviRel.Diagnostics.Hardware;

[SuppressMessage(
    "csharpsquid",
    "S4136:Method overloads should be grouped together",
    Justification = "Collapse is the layout boundary; overlay identity helpers stay with Merge.")]
public static class VolumeLayout
{
    public static IReadOnlyList<DiskInfo> Collapse(IEnumerable<DiskInfo> volumes)
    {
        ArgumentNullException.ThrowIfNull(volumes);

        var volumeList = volumes.ToList();
        var backedCapacities = volumeList
            .Where(volume => !IsOverlay(volume.FileSystem))
            .Select(volume => volume.TotalBytes)
            .ToHashSet();
        // Example: a 100 GB overlay beside a 100 GB ext4 volume is removed, but a 50 GB overlay
        // with no equal-sized backed volume stays as its own group.
        volumeList.RemoveAll(volume => IsOverlay(volume.FileSystem) && backedCapacities.Contains(volume.TotalBytes));

        var collapsed = new List<DiskInfo>();
        collapsed.AddRange(volumeList
            .GroupBy(volume => (volume.FileSystem, volume.TotalBytes))
            .Select(Merge)
            .OrderBy(volume => volume.MountPoint, StringComparer.Ordinal));

        return collapsed.AsReadOnly();
    }

    private static DiskInfo Merge(IGrouping<(string FileSystem, long TotalBytes), DiskInfo> group)
    {
        // The shortest mount point wins, and ties are broken ordinally, so "/" beats "/home".
        var preferred = group
            .OrderBy(volume => volume.MountPoint.Length)
            .ThenBy(volume => volume.MountPoint, StringComparer.Ordinal)
            .First();
        // The first member with a known Rotational value supplies Name and Rotational; if no
        // member has one, the preferred entry's own values stay.
        var backing = group.FirstOrDefault(volume => volume.Rotational is not null);

        return preferred with
        {
            Name = backing?.Name ?? preferred.Name,
            Rotational = backing?.Rotational ?? preferred.Rotational,
        };
    }

    /// <summary>
    /// The comparison ignores case, so "OVERLAY" also counts as an overlay.
    /// </summary>
    private static bool IsOverlay(string fileSystem) =>
        string.Equals(fileSystem, "overlay", StringComparison.OrdinalIgnoreCase);
}

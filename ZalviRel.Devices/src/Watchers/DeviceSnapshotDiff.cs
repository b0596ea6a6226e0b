using ZalviRel.Core.Models.Devices;

namespace ZalviRel.Devices.Watchers;

/// <summary>The devices that came and went between two snapshots, matched by id, so a device whose
/// free space or name changed between polls is neither.</summary>
internal sealed record DeviceSnapshotChanges(IReadOnlyList<RemovableDevice> Added, IReadOnlyList<RemovableDevice> Removed)
{
    public bool HasChanges => Added.Count > 0 || Removed.Count > 0;
}

internal static class DeviceSnapshotDiff
{
    public static DeviceSnapshotChanges Diff(IReadOnlyList<RemovableDevice> before, IReadOnlyList<RemovableDevice> after)
    {
        var beforeIds = before.Select(device => device.Id).ToHashSet(StringComparer.Ordinal);
        var afterIds = after.Select(device => device.Id).ToHashSet(StringComparer.Ordinal);
        return new DeviceSnapshotChanges(
            [.. after.Where(device => !beforeIds.Contains(device.Id))],
            [.. before.Where(device => !afterIds.Contains(device.Id))]);
    }
}

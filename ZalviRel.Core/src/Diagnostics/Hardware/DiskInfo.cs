using System;

namespace ZalviRel.Core.Diagnostics.Hardware;

/// <summary>
/// Capacity, mount and rotational status of a local block device.
/// </summary>
public sealed record DiskInfo(
    string? Name,
    string? MountPoint,
    string? FileSystem,
    long TotalBytes,
    long FreeBytes,
    bool? Rotational)
{
    /// <summary>
    /// Bytes currently in use, computed from capacity minus free space.
    /// </summary>
    public long UsedBytes => Math.Max(0, TotalBytes - FreeBytes);

    /// <summary>
    /// Used space as a normalised percentage, or null when the volume has no reported capacity.
    /// </summary>
    public double? UsagePercent =>
        TotalBytes <= 0 ? null : Math.Clamp(UsedBytes * 100.0 / TotalBytes, 0, 100);
}

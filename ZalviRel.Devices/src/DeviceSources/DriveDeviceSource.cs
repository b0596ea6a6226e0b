/*
 * Reports mounted volumes as mass-storage devices, leaving out drives that were already present as
 * fixed disks on the first scan. GetDevices enumerates drives, builds that baseline of names once,
 * then keeps each drive IsCandidate accepts and converts it with ToDevice. If the whole
 * enumeration fails the result is empty; if one drive fails, only that drive is skipped.
 */
using System.IO;
using ZalviRel.Core.Models.Devices;

namespace ZalviRel.Devices.DeviceSources;

internal sealed class DriveDeviceSource : IDeviceSource
{
    /// <summary>
    /// Root of the OS volume, compared case-insensitively with drive names; when it is null this
    /// check excludes nothing.
    /// </summary>
    private readonly string? _systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
    private HashSet<string>? _fixedDriveBaseline;

    public IReadOnlyList<RemovableDevice> GetDevices()
    {
        DriveInfo[] drives;
        try
        {
            drives = DriveInfo.GetDrives();
        }
        catch (IOException)
        {
            return Array.Empty<RemovableDevice>();
        }
        catch (UnauthorizedAccessException)
        {
            return Array.Empty<RemovableDevice>();
        }

        // Built only on the first enumeration that succeeds and never rebuilt. Example: C:\ and
        // D:\ are Fixed on the first scan, so they stay excluded; an E:\ reported as Fixed later
        // is not in the set and is returned.
        _fixedDriveBaseline ??= BuildFixedDriveBaseline(drives);

        var result = new List<RemovableDevice>();
        foreach (var drive in drives)
        {
            try
            {
                if (!IsCandidate(drive))
                {
                    continue;
                }

                result.Add(ToDevice(drive));
            }
            catch (IOException)
            {
                // drive vanished between enumeration and inspection — skip it.
            }
            catch (UnauthorizedAccessException)
            {
                // no access to this volume — skip it.
            }
        }

        return result;
    }

    private HashSet<string> BuildFixedDriveBaseline(DriveInfo[] drives)
    {
        var baseline = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var drive in drives)
        {
            try
            {
                // Readiness is not checked here, so a fixed drive that is not ready at the first
                // scan still enters the baseline.
                if (drive.DriveType is DriveType.Unknown or DriveType.Fixed)
                {
                    baseline.Add(drive.Name);
                }
            }
            catch (IOException)
            {
                // drive may have gone away; skip it.
            }
            catch (UnauthorizedAccessException)
            {
                // no access; skip it.
            }
        }

        return baseline;
    }

    private bool IsCandidate(DriveInfo drive)
    {
        if (!drive.IsReady)
        {
            return false;
        }

        // Never treat the OS volume (e.g. C:\) as a removable device.
        if (_systemRoot is not null &&
            string.Equals(drive.Name, _systemRoot, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (OperatingSystem.IsMacOS() && !drive.Name.StartsWith("/Volumes/", StringComparison.Ordinal))
        {
            return false;
        }

        // Removable drives always qualify; Unknown or Fixed drives qualify only if absent from the
        // baseline, which GetDevices sets before calling this; any other type, such as network or
        // optical, is rejected.
        return drive.DriveType switch
        {
            DriveType.Removable => true,
            DriveType.Unknown or DriveType.Fixed => !_fixedDriveBaseline!.Contains(drive.Name),
            _ => false,
        };
    }

    private static RemovableDevice ToDevice(DriveInfo drive)
    {
        long? totalSize = null;
        long? availableFreeSpace = null;
        try
        {
            // If AvailableFreeSpace throws, TotalSize keeps the value already read and only the
            // free space stays null.
            totalSize = drive.TotalSize;
            availableFreeSpace = drive.AvailableFreeSpace;
        }
        catch (IOException)
        {
            // capacity unavailable for a moment; leave as null.
        }
        catch (UnauthorizedAccessException)
        {
        }

        var label = string.Empty;
        try
        {
            label = drive.VolumeLabel;
        }
        catch (IOException)
        {
            // unreadable label; fall back to empty.
        }
        catch (UnauthorizedAccessException)
        {
        }

        return new RemovableDevice(drive.Name, label, DeviceKind.MassStorage, totalSize, availableFreeSpace);
    }
}

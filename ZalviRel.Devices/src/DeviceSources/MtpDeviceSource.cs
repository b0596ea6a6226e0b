/*
 * Lists media devices on Windows through the MediaDevices library and reports them as MTP devices
 * with a label and optional capacity. Capacity comes from a per-id cache or is read once by
 * connecting, and each device is disposed whether or not reading it succeeded. After the loop,
 * cached ids not seen in this scan are dropped, so a device that reappears gets its capacity read
 * again.
 */
using System.Runtime.Versioning;
using ZalviRel.Core.Models.Devices;
using MediaDevices;

namespace ZalviRel.Devices.DeviceSources;

[SupportedOSPlatform("windows")]
internal sealed class MtpDeviceSource : IDeviceSource
{
    /// <summary>
    /// A null result is cached too, so a device that reported no capacity is not retried until it
    /// drops out of a scan.
    /// </summary>
    private readonly Dictionary<string, (long? Total, long? Free)> _capacityCache = new(StringComparer.Ordinal);

    public IReadOnlyList<RemovableDevice> GetDevices()
    {
        List<MediaDevice> mediaDevices;
        try
        {
            mediaDevices = MediaDevice.GetDevices().ToList();
        }
        catch (Exception)
        {
            return Array.Empty<RemovableDevice>();
        }

        var result = new List<RemovableDevice>(mediaDevices.Count);
        var seenIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (var mediaDevice in mediaDevices)
        {
            try
            {
                var id = mediaDevice.DeviceId;
                // Devices whose id contains this text are skipped and never enter the cache.
                if (id.Contains("wpdbusenum", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var label = FirstNonEmpty(mediaDevice.FriendlyName, mediaDevice.Description) ?? string.Empty;
                // Added only after the label is read; if reading it throws, the id is missing from
                // seenIds and its cache entry is pruned.
                seenIds.Add(id);

                if (!_capacityCache.TryGetValue(id, out var cached))
                {
                    cached = ReadCapacity(mediaDevice);
                    _capacityCache[id] = cached;
                }

                result.Add(new RemovableDevice(id, label, DeviceKind.Mtp, cached.Total, cached.Free));
            }
            catch (Exception)
            {
                // swallow per-device failures; continue with the rest.
            }
            finally
            {
                try
                {
                    mediaDevice.Dispose();
                }
                catch (Exception)
                {
                    // ignore cleanup failures
                }
            }
        }

        // prune capacity cache entries for devices no longer enumerated
        foreach (var staleId in _capacityCache.Keys.Where(id => !seenIds.Contains(id)).ToList())
        {
            _capacityCache.Remove(staleId);
        }

        return result;
    }

    private static (long? Total, long? AvailableFree) ReadCapacity(MediaDevice mediaDevice)
    {
        try
        {
            mediaDevice.Connect();
            long total = 0;
            long free = 0;
            foreach (var drive in mediaDevice.GetDrives())
            {
                total += drive.TotalSize;
                free += drive.AvailableFreeSpace;
            }

            // Sums every storage on the device, e.g. 32 GB and 64 GB give 96 GB; a total of zero,
            // including a device with no storage, is reported as unknown.
            return total > 0 ? (total, free) : (null, null);
        }
        catch (Exception)
        {
            return (null, null);
        }
        finally
        {
            try
            {
                mediaDevice.Disconnect();
            }
            catch (Exception)
            {
            }
        }
    }

    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
}

/*
 * Contract for a source that returns the devices it currently sees.
 */
using ZalviRel.Core.Models.Devices;

namespace ZalviRel.Devices.DeviceSources;

internal interface IDeviceSource
{
    IReadOnlyList<RemovableDevice> GetDevices();
}

using ZalviRel.Core.Models.Devices;
using ZalviRel.Interfaces.Devices;

namespace ZalviRel.Devices.Watchers;

/// <summary>
/// Watcher used when no platform source is available. It reports no devices
/// and never raises events.
/// </summary>
public sealed class NullRemovableDeviceWatcher : IRemovableDeviceWatcher
{
    public IReadOnlyList<RemovableDevice> Devices { get; } = Array.Empty<RemovableDevice>();

    public event EventHandler<RemovableDeviceEventArgs>? DeviceConnected
    {
        // Subscriptions are dropped on purpose: no handler is stored, so nothing is kept alive by
        // subscribing and no event can ever fire.
        add { }
        remove { }
    }

    public event EventHandler<RemovableDeviceEventArgs>? DeviceDisconnected
    {
        add { }
        remove { }
    }

    /// <summary>
    /// Nothing to start or release; calling Start or Dispose any number of times is harmless.
    /// </summary>
    public void Start()
    {
    }

    public void Dispose()
    {
    }
}

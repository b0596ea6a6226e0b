using System;

namespace ZalviRel.Core.Models.Devices;

/// <summary>
/// Event arguments for an arriving removable device.
/// </summary>
/// <param name="device">The arriving device.</param>
public sealed class RemovableDeviceEventArgs(RemovableDevice device) : EventArgs
{
    /// <summary>Gets the arriving device.</summary>
    public RemovableDevice Device { get; } = device;
}

namespace ZalviRel.Core.Models.Devices;

/// <summary>
/// A card, drive or portable device attached to this machine.
/// </summary>
public sealed record RemovableDevice(string Id, string? Name, DeviceKind Kind, long? TotalBytes, long? FreeBytes);

/// <summary>
/// How a removable device is reached: as a mounted drive or over MTP.
/// </summary>
public enum DeviceKind
{
    MassStorage,
    Mtp
}

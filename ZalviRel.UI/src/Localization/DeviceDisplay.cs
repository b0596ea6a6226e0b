using ZalviRel.Core.Models.Devices;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Localization
{
    /// <summary>
    /// Falls back to a localized label only when the device name is null, empty or whitespace; a
    /// mass-storage ID like "E:\" becomes "E:" before it is formatted into the label.
    /// </summary>
    public static class DeviceDisplay
    {
        /// <summary>
        /// Der Gerätename, wenn es einen gibt. Fehlt er, wird eine lokalisierte Ersatzbezeichnung
        /// geliefert - bei Massenspeichern mit der Geräte-ID ohne abschließende Pfadtrenner.
        /// </summary>
        public static string Name(RemovableDevice device, IStringLocalizer localizer) =>
            !string.IsNullOrWhiteSpace(device.Name)
                ? device.Name!
                : device.Kind == DeviceKind.MassStorage
                    ? localizer["Device_UnnamedDrive", device.Id.TrimEnd('\\', '/')]
                    : localizer["Device_UnnamedPortableDevice"];
    }
}

using ZalviRel.Core.Models.Devices;
using ZalviRel.UI.Localization;

namespace ZalviRel.UI.Pages.Import;

/// <summary>
/// The first move of a run: scanning a mounted device or a picked folder, without naming a
/// shooting yet — binding, move and confirmation all live on the review screen.
/// </summary>
public partial class Ingest
{
    /// <summary>Scans a mounted device.</summary>
    private async Task BeginImportAsync(RemovableDevice device) =>
        await ScanSourceAsync(device.Id, DeviceDisplay.Name(device, L), device);

    /// <summary>Lets the user pick a folder and scans it; a cancelled picker does nothing.</summary>
    private async Task BeginFolderImportAsync()
    {
        var path = await FolderPicker.PickFolderAsync(L["Ingest_FolderPickerTitle"]);
        if (path == null)
        {
            return; // cancelled
        }
        // The path is both the root and the display name; no device is attached, so it can be
        // moved.
        await ScanSourceAsync(path, path, null);
    }
}

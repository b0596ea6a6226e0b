/*
 * Shows Photino's native folder dialog on the attached window and returns the chosen folder, or
 * null when no window is attached or nothing is picked.
 */
using System.Threading.Tasks;

using ZalviRel.UI.Services.Hosting;

using Photino.NET;

namespace ZalviRel.Desktop.Platform;

/// <summary>
///     <see cref="IFolderPicker" /> backed by Photino's native folder-browser dialog.
/// </summary>
public sealed class DesktopFolderPicker : IFolderPicker
{
    public PhotinoWindow? Window { get; set; }

    public bool IsSupported => Window is { };

    public Task<string?> PickFolderAsync(string title, string? startIn = null)
    {
        PhotinoWindow? window = Window;
        if (window is null)
        {
            return Task.FromResult<string?>(null);
        }

        // A null start folder is passed as an empty string, and a null result from the dialog
        // counts as no selection.
        string[] picked = window.ShowOpenFolder(title, startIn ?? string.Empty, multiSelect: false) ?? [];
        // Only one folder can be chosen, so the first entry is the answer; an empty array, as from
        // a cancelled dialog, yields null.
        return Task.FromResult(picked.Length > 0 ? picked[0] : null);
    }
}

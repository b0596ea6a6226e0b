using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using ZalviRel.UI.Services.Hosting;

using Photino.NET;

namespace ZalviRel.Desktop.Platform;

/// <summary>
///     <see cref="IFilePicker" /> backed by Photino's open-file dialog, which is
///     native on every platform the desktop host runs on.
/// </summary>
public sealed class DesktopFilePicker : IFilePicker
{
    public PhotinoWindow? Window { get; set; }

    public bool IsSupported => Window is { };

    public Task<IReadOnlyList<string>> PickFilesAsync(string title, IReadOnlyList<string> extensions)
    {
        // The title is not checked; only a null extension list throws.
        ArgumentNullException.ThrowIfNull(extensions);
        PhotinoWindow? window = Window;
        if (window is null)
        {
            // With no window attached, the picker returns an empty list rather than failing.
            return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());
        }

        // Each extension becomes a wildcard pattern for the dialog's filter.
        var filter = (title, extensions.Select(extension => "*" + extension).ToArray());

        // A null result from a cancelled dialog is treated as no selection.
        IReadOnlyList<string> picked = window.ShowOpenFile(title, multiSelect: true, filters: [filter]) ?? [];
        return Task.FromResult(picked);
    }
}

using System.IO;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Files;

namespace ZalviRel.UI.Pages.Import;

public partial class Ingest
{
    /// <summary>
    /// Renders at most every 100 ms unless forced, marshalled onto the renderer's thread.
    /// </summary>
    private void RequestRender(bool force)
    {
        // TickCount64 is monotonic and doesn't wrap in practice, so the difference stays positive.
        var now = Environment.TickCount64;
        if (force || now - _lastProgressRender >= 100)
        {
            _lastProgressRender = now;
            InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Refreshes the library volume's free space for the gauges, and whether the source shares
    /// that volume.
    /// </summary>
    private async Task LoadLibraryVolumeAsync()
    {
        var path = await Settings.GetValueAsync("LibraryRoot");
        _libraryRoot = path ?? IngestDefaults.DefaultLibraryRoot();
        _libraryFreeBytes = null;
        _sourceOnLibraryVolume = false;
        try
        {
            var volume = SourcePaths.FindVolume(_libraryRoot);
            // Null when no volume is found, which shows no free-space figure and lets everything
            // fit.
            _libraryFreeBytes = volume?.AvailableFreeSpace;
            // The same volume when both resolve to a drive of the same name.
            _sourceOnLibraryVolume = volume != null
                && _sourceRoot is { } sourceRoot
                && SourcePaths.FindVolume(sourceRoot) is { } sourceVolume
                && string.Equals(sourceVolume.Name, volume.Name, StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No space indicators, not a blocked screen — the copy itself surfaces the problem
            // once a run starts.
        }
    }
}

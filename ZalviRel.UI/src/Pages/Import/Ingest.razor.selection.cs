using ZalviRel.Core.Ingest.Scan;
using Microsoft.AspNetCore.Components.Web;

namespace ZalviRel.UI.Pages.Import;

public partial class Ingest
{
    /// <summary>
    /// Plain click toggles one tile and makes it the anchor; shift-click applies the anchor's
    /// own direction to everything between the anchor and the tile.
    /// </summary>
    private void ToggleSelection(IngestTile tile, MouseEventArgs args)
    {
        if (tile.ContentHash == null || tile.IsKnown || tile.Returning != null)
        {
            return; // already in the library, or returning — decided by the bulk switches
        }
        // Without an anchor, such as after Select All or None, a shift-click falls through to a
        // plain toggle.
        if (args.ShiftKey && _anchorPath is { } anchorPath)
        {
            // The anchor stays put, so successive shift-clicks extend from the same tile.
            SelectRange(anchorPath, tile.File.SourcePath, _anchorSelected);
            return;
        }
        var select = !IsSelected(tile.File.SourcePath);
        if (select)
        {
            Select(tile.File);
        }
        else
        {
            Deselect(tile.File);
        }
        _anchorPath = tile.File.SourcePath;
        _anchorSelected = select;
    }

    /// <summary>
    /// Selects or deselects everything between two source paths in the flattened scan order.
    /// Known and returning tiles stay untouched; a path the walk never produced selects nothing.
    /// </summary>
    private void SelectRange(string anchorPath, string targetPath, bool select)
    {
        foreach (var file in FilesBetween(_scanFiles ?? [], anchorPath, targetPath))
        {
            if (!_scanTiles.TryGetValue(file.SourcePath, out var tile) || tile.IsKnown || tile.Returning != null)
            {
                continue;
            }
            if (select)
            {
                Select(file);
            }
            else
            {
                Deselect(file);
            }
        }
    }

    /// <summary>
    /// The inclusive run between two positions in the scan order, either direction. A path
    /// that is not in the list yields nothing rather than an exception.
    /// </summary>
    internal static IEnumerable<IngestSourceFile> FilesBetween(
        IReadOnlyList<IngestSourceFile> files, string anchorPath, string targetPath)
    {
        ArgumentNullException.ThrowIfNull(files);
        var anchor = IndexOfPath(files, anchorPath);
        var target = IndexOfPath(files, targetPath);
        if (anchor < 0 || target < 0)
        {
            return [];
        }
        var (first, last) = anchor <= target ? (anchor, target) : (target, anchor);
        // Example: anchor 7 and target 3 yield indexes 3 to 7, which is five files.
        return files.Skip(first).Take(last - first + 1);
    }

    /// <summary>The position of a source path in the list, or -1.</summary>
    private static int IndexOfPath(IReadOnlyList<IngestSourceFile> files, string sourcePath)
    {
        for (var index = 0; index < files.Count; index++)
        {
            if (string.Equals(files[index].SourcePath, sourcePath, StringComparison.Ordinal))
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>Selects every new file the walk produced; known and returning files stay out.</summary>
    private void SelectAll()
    {
        foreach (var file in _scanFiles ?? [])
        {
            if (_scanTiles.TryGetValue(file.SourcePath, out var tile) && !tile.IsKnown && tile.Returning == null)
            {
                Select(file);
            }
        }
        // Clears the anchor because a bulk change has no single direction to repeat.
        _anchorPath = null;
    }

    /// <summary>Clears the selection and the shift-range anchor.</summary>
    private void SelectNone()
    {
        _selectedPaths.Clear();
        // Reset atomically to match Interlocked updates that may still arrive from the walk.
        Interlocked.Exchange(ref _selectedBytes, 0);
        _anchorPath = null;
    }
}

using ZalviRel.Core.Ingest.Scan;

namespace ZalviRel.UI.Pages.Import;

public partial class Ingest
{
    /// <summary>
    /// Records the scanner's per-file answer for the tile: its content hash, whether the
    /// library already holds it, whether a thumbnail exists, and whether it is returning.
    /// </summary>
    private void OnItemScanned(IngestScanItem item, bool thumbnailAvailable)
    {
        // A rescan report of the same path overwrites the state but never re-selects a file the
        // user has deselected.
        var firstSighting = !_scanTiles.ContainsKey(item.File.SourcePath);
        _scanTiles[item.File.SourcePath] = new ScanTileState(item.ContentHash, item.IsKnown, thumbnailAvailable, item.Returning);
        // A new file starts selected the first time the walk reports it; known and returning
        // files never do.
        if (firstSighting && !item.IsKnown && item.Returning == null)
        {
            Select(item.File);
        }
        RequestRender(false);
    }
}

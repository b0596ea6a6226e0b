using ZalviRel.Core.Ingest.Scan;

namespace ZalviRel.UI.Pages.Import;

public partial class Ingest
{
    /// <summary>What the scanner reported for one file.</summary>
    private sealed record ScanTileState(
        string ContentHash,
        bool IsKnown,
        bool ThumbnailAvailable,
        ReturningKind? Returning = null);

    /// <summary>
    /// Builds a grid tile from a file and its scanner state; a file the scanner has not
    /// answered yet shows without a hash, thumbnail or badge.
    /// </summary>
    private IngestTile BuildTile(IngestSourceFile file)
    {
        // Files the walk discovered but the scanner hasn't answered yet land here and render
        // disabled.
        if (!_scanTiles.TryGetValue(file.SourcePath, out var state))
        {
            return new IngestTile(file, null, false, false, null, null);
        }
        // A thumbnail that failed to load once falls back to the media-type icon until the next
        // reset.
        var showThumbnail = state.ThumbnailAvailable && !_failedThumbnails.Contains(state.ContentHash);
        var isKnown = state.IsKnown;
        var location = (isKnown && state.Returning == null)
            ? _knownLocations.GetValueOrDefault(state.ContentHash)
            : null;
        return new IngestTile(file, state.ContentHash, isKnown, showThumbnail, location, state.Returning);
    }
}

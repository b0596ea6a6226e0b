using static ZalviRel.Core.Catalog.CatalogResults;
using ZalviRel.Core.Ingest.Scan;

namespace ZalviRel.UI.Pages.Import;

/// <summary>
/// The figures around the review grid: how many files and bytes the run takes, and whether
/// they fit on the library's volume.
/// </summary>
public partial class Ingest
{
    /// <summary>The ticked files plus, when re-importing, the purged ones.</summary>
    private int SelectedCount => _selectedPaths.Count + (_reimportPurged ? _purgedCount : 0);

    /// <summary>The size of the ticked files plus, when re-importing, the purged ones.</summary>
    private long SelectedBytes => Interlocked.Read(in _selectedBytes) +
                                  (_reimportPurged ? _purgedBytes : 0);

    /// <summary>
    /// Moves never apply to a device source; only folders and offline batches can be moved, and
    /// sort-in always moves.
    /// </summary>
    private bool MovesSourceFiles =>
        (_moveSourceFiles || _sortingIn) && _activeDevice == null;

    /// <summary>
    /// Sort-in imports the walked files regardless of the selection, so it has nothing to do
    /// only when the walk found no file.
    /// </summary>
    private bool NothingToImport =>
        _sortingIn
            ? _scanFiles is not { Count: > 0 }
            : SelectedCount == 0 && !TakesReturning;

    /// <summary>Whether any accepted returning decision brings files back.</summary>
    private bool TakesReturning =>
        (_restoreFromBin && _scan is { InBinCount: > 0 }) ||
        (_reimportPurged && _scan is { PurgedCount: > 0 });

    /// <summary>
    /// The bytes this import adds to the library volume: a move within the library's own volume
    /// adds nothing, anything else adds the selected size.
    /// </summary>
    private long IncomingBytes =>
        MovesSourceFiles && _sourceOnLibraryVolume ? 0 : SelectedBytes;

    /// <summary>
    /// Clamped at zero so an oversized selection shows "0 free" instead of a negative figure.
    /// </summary>
    private long? FreeAfterBytes => _libraryFreeBytes is { } free
        ? Math.Max(0, free - IncomingBytes)
        : null;

    /// <summary>Whether the import fits, leaving a 1 GB floor.</summary>
    private bool FitsInLibrary => _libraryFreeBytes is not { } free || IncomingBytes + (1L << 30) <= free;

    /// <summary>
    /// One review tile: its file plus the render-only state the grid needs.
    /// </summary>
    private readonly record struct IngestTile(
        IngestSourceFile File,
        string? ContentHash,
        bool IsKnown,
        bool ShowThumbnail,
        KnownLocation? Location,
        ReturningKind? Returning);
}

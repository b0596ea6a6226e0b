using ZalviRel.Core.Ingest.Scan;
using ZalviRel.Interfaces.Ingest;

namespace ZalviRel.UI.Pages.Import;

/// <summary>
/// The scan's observer: the walk reports discovered files and each file's outcome to this page.
/// </summary>
public partial class Ingest
{
    /// <summary>
    /// Calls come from the walk's thread; the page handlers use concurrent state and throttled
    /// InvokeAsync renders.
    /// </summary>
    private sealed class ScanObserver(Ingest page) : IIngestScanObserver
    {
        public void FilesDiscovered(IReadOnlyList<IngestSourceFile> files) => page.OnFilesDiscovered(files);

        public void ItemScanned(IngestScanItem item, bool thumbnailAvailable) => page.OnItemScanned(item, thumbnailAvailable);
    }
}

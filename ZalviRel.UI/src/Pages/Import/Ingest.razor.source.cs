/*
 * Select and Deselect keep the ticked-path set and its running byte total in step, changing the
 * total only when the set itself changes.
 */
using ZalviRel.Core.Ingest.Scan;

namespace ZalviRel.UI.Pages.Import;

public partial class Ingest
{
    private void Select(IngestSourceFile file)
    {
        // A path that is already ticked adds no bytes a second time.
        if (_selectedPaths.TryAdd(file.SourcePath, 0))
        {
            Interlocked.Add(ref _selectedBytes, file.SizeBytes);
        }
    }

    private void Deselect(IngestSourceFile file)
    {
        if (_selectedPaths.TryRemove(file.SourcePath, out _))
        {
            Interlocked.Add(ref _selectedBytes, -file.SizeBytes);
        }
    }
}

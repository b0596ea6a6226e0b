namespace ZalviRel.UI.Pages.Import;

/// <summary>
/// The scanned-file set the page works from: which tiles count as selected.
/// </summary>
public partial class Ingest
{
    /// <summary>Whether one source file of the last scan is ticked for import.</summary>
    private bool IsSelected(string sourcePath) => _selectedPaths.ContainsKey(sourcePath);
}

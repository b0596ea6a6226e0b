namespace ZalviRel.Core.Editing;

/// <summary>
/// The editing preferences, parsed the same way wherever they are read.
/// </summary>
public static class EditingDefaults
{
    /// <summary>
    /// Whether the originals are released when the editing ends. Only a stored <c>"true"</c> turns it
    /// on; an unset or unreadable value keeps the files.
    /// </summary>
    public static bool IsAutoReleaseEnabled(string? stored) =>
        bool.TryParse(stored, out var value) && value;
}

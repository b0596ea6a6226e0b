namespace ZalviRel.Core.Editing;

/// <summary>The rules of the end of editing that the settings keep.</summary>
public static class EditingDefaults
{
    /// <summary>
    /// Whether the originals of a shooting are released when its editing ends (the machine setting
    /// "AutoReleaseAfterEditing"). Only a stored "true" turns it on; unset keeps the originals here.
    /// </summary>
    public static bool IsAutoReleaseEnabled(string? storedValue) =>
        string.Equals(storedValue, bool.TrueString, StringComparison.OrdinalIgnoreCase);
}

namespace ZalviRel.UI.Pages.Setup;

/// <summary>Small trim helper for settings values.</summary>
internal static class SettingsFields
{
    /// <summary>
    /// Null becomes empty; whitespace-only input such as "  " also yields empty.
    /// </summary>
    public static string Trimmed(this string? value) => value?.Trim() ?? string.Empty;
}

namespace ZalviRel.Core.Maintenance;

/// <summary>
/// Defaults for the trash. Pure data - no files, no config: the retention choices
/// the settings picker offers and how to read the stored one back.
/// </summary>
public static class TrashDefaults
{
    /// <summary>The settings key for the retention interval the user chose.</summary>
    public const string RetentionDaysSettingKey = "TrashRetentionDays";

    /// <summary>Days a trashed item is kept when nothing - or nothing readable - is stored.</summary>
    public const int DefaultRetentionDays = 30;

    /// <summary>Stored value for "manual only": no age limit, the user empties it.</summary>
    public const int ManualRetention = 0;

    /// <summary>The intervals the settings picker offers, in days; 0 is manual-only.</summary>
    public static readonly IReadOnlyList<int> RetentionChoices = [30, 60, 90, ManualRetention];

    /// <summary>
    /// The stored interval as a number. Anything unreadable or off the list falls back to
    /// the default.
    /// </summary>
    public static int ParseRetentionDays(string stored) =>
        int.TryParse(stored, out int days) && RetentionChoices.Contains(days)
            ? days
            : DefaultRetentionDays;
}

namespace ZalviRel.Core.Configuration;

/// <summary>
///     The notification preference — whether operating-system notifications are raised at all. One definition, so
///     every interface parses its stored value the same way when deciding whether to deliver one.
/// </summary>
public static class SystemNotificationDefaults
{
    /// <summary>Matches the local settings store's bool key so a value written by an interface reads back from another.</summary>
    public const string EnabledSettingKey = "SystemNotificationsEnabled";

    /// <summary>True only when the stored value names enabled. Anything unreadable reads as disabled.</summary>
    public static bool IsEnabled(string? stored) =>
        bool.TryParse(stored, out var value) && value;
}

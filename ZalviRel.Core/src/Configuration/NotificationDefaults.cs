namespace ZalviRel.Core.Configuration;

/// <summary>
/// Where notification mail goes — one studio address on Ultra. Optional: a
/// seat without it raises no mail event.
/// </summary>
public static class NotificationDefaults
{
    /// <summary>
    /// Settings key holding the studio notification address; an empty value means no mail events
    /// are raised.
    /// </summary>
    public const string EmailSettingKey = "NotificationEmail";
}

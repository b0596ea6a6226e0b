namespace ZalviRel.Core.Configuration;

/// <summary>
/// The tray-process setting that decides whether a resident desktop closes into the tray
/// or exits.
/// </summary>
public static class BackgroundHostDefaults
{
    /// <summary>
    /// The stored value goes through ParseRunInBackground, so any value other than a parseable
    /// false keeps background mode on.
    /// </summary>
    public const string RunInBackgroundSettingKey = "DesktopRunInBackground";

    /// <summary>
    /// Reads the stored preference, falling back to enabled when the row is missing or
    /// something other than a boolean. Only a stored "false" can disable it.
    /// </summary>
    public static bool ParseRunInBackground(string? stored) =>
        !bool.TryParse(stored, out var value) || value;
}

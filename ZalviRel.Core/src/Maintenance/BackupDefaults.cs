namespace ZalviRel.Core.Maintenance;

/// <summary>
/// Parent folder for daily backups. One folder per studio and per day
/// live beneath it as <c>&lt;studio&gt;-YYYY-MM-DD</c>; each contains
/// two files of the day's state.
/// </summary>
public static class BackupDefaults
{
    /// <summary>
    /// Settings key for the parent folder of daily backups.
    /// </summary>
    public const string BackupRootSettingKey = "BackupRoot";
}

/*
 * File names and setting keys for disk backups, held as string constants. The two keys name the
 * backup target and the last run.
 */
namespace ZalviRel.Core.Storage.DiskBackup;

public static class DiskBackupDefaults
{
    public const string CatalogFileName = "catalog.json";

    public const string DumpFileName = "catalog.dump";

    public const string ReportFileName = "backup-report.txt";

    public const string TargetSettingKey = "DiskBackupTarget";

    public const string LastRunSettingKey = "LastDiskBackup";
}


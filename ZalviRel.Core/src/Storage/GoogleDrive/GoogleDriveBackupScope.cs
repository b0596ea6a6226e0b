/*
 * What a Google Drive backup covers: originals or exports.
 */
namespace ZalviRel.Core.Storage.GoogleDrive;

public enum GoogleDriveBackupScope
{
    Originals,
    Exports
}

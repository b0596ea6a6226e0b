/*
 * Backup state of a shooting. NoAssets is 0, the default.
 */
namespace ZalviRel.Core.Enums;

public enum ShootingBackupState
{
    NoAssets,
    NeverBackedUp,
    Pending,
    BackedUp
}

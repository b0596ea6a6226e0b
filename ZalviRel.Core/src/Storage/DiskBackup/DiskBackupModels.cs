/*
 * Immutable records for a disk backup: a plan with file counts, byte totals, free space and a
 * refusal, plus running progress.
 */
namespace ZalviRel.Core.Storage.DiskBackup;

public sealed record DiskBackupPlan(
    DiskBackupRefusal Refusal,
    int Files,
    long Bytes,
    int FromDisk,
    int FromBucket,
    int Unavailable,
    int AlreadyThere,
    long AvailableBytes)
{
    /// <summary>
    /// Any refusal other than None stops the run.
    /// </summary>
    public bool CanRun => Refusal == DiskBackupRefusal.None;
}

public sealed record DiskBackupProgress(
    int Files,
    int TotalFiles,
    long Bytes,
    long TotalBytes,
    string CurrentName);

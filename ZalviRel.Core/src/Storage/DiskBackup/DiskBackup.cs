namespace ZalviRel.Core.Storage.DiskBackup;

/// <summary>
/// Why a disk-backup run was refused before touching a single file — distinct from
/// per-file <c>Failures</c>, which are about individual files going wrong. None of these
/// is retryable: the run needed a drive that is not healthily there.
/// </summary>
public enum DiskBackupRefusal
{
    /// <summary>
    /// The default, so a result built without naming a refusal counts as not refused; any other
    /// value makes Complete false even when nothing else went wrong.
    /// </summary>
    None,

    /// <summary>The catalog is not stored on a drive — there is no drive copy to check.</summary>
    NoCatalogDrive,

    /// <summary>The catalog's drive is missing or damaged; backing up beside a broken one leaves
    /// nothing beneath the folder the operator can see in Explorer.</summary>
    UnhealthyCatalogDrive,
    NoMediaPath,
    DestinationNotConnected,
    NothingMissing,
    AllUnavailable,
    NotEnoughSpace,
    TargetNotUsable,
    /// <summary>
    /// The target lies inside the library it would back up.
    /// </summary>
    TargetInsideLibrary,
    NothingToBackUp,
}

/// <summary>The outcome of one disk-backup run.</summary>
public sealed record DiskBackupResult(
    int Files,
    long Bytes,
    int FromBucket,
    int Verified,
    IReadOnlyList<string> Missing,
    IReadOnlyList<string> Failures,
    bool CatalogDump,
    bool Cancelled,
    bool Verify = false,
    DiskBackupRefusal Refusal = DiskBackupRefusal.None)
{
    /// <summary>Nothing important went unanswered for: no cancellation, nothing missing, no executor failures, no refusal.</summary>
    public bool Complete => !Cancelled && Missing.Count == 0 && Failures.Count == 0 && Refusal == DiskBackupRefusal.None;
}

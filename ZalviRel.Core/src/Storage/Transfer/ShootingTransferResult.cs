namespace ZalviRel.Core.Storage.Transfer;

/// <summary>
/// What ended a transfer.
/// </summary>
/// <param name="Transferred">Files moved.</param>
/// <param name="Skipped">Planned files already where they belong.</param>
/// <param name="Failed">Files that could not be moved, with reasons.</param>
/// <param name="Bytes">Bytes moved.</param>
/// <param name="Cancelled">Whether the user stopped it.</param>
/// <param name="Diverged">Download only: on-site files different from
/// what the manifest signed.</param>
/// <param name="Archived">Files held back by tiering (restore them).</param>
public sealed record ShootingTransferResult(
    int Transferred,
    int Skipped,
    IReadOnlyList<ShootingTransferFailure> Failed,
    long Bytes,
    bool Cancelled,
    int Diverged = 0,
    int Archived = 0)
{
    /// <summary>
    /// Gets a value indicating a failed file vanished from where the move
    /// expected it (a null-reason failure is the vanish sentinel).
    /// </summary>
    public bool FilesAreMissing =>
        this.Failed.Any(failure => failure.Message is null);
}

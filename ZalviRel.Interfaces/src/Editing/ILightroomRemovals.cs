using ZalviRel.Core.Editing.Lightroom.Results;

namespace ZalviRel.Interfaces.Editing;

/// <summary>
/// Confirms a shooting's files really are in Lightroom and
/// resolves a dialog's remove-or-not answer — both opens read-only, so nothing the
/// person is editing is interrupted. The dialog itself is raised on the server's own process through
/// <see cref="DecisionWanted"/>, which any window of that process may subscribe to: a separate window
/// of the same process cannot be reached over the loop, so the notification is this tool's own, not an
/// API event — and only the one window whose last remix was the person's own answers it.
/// </summary>
public interface ILightroomRemovals
{
    /// <summary>Raised on a background thread when an intake's report finds a turn's sources absent.</summary>
    event Action<Guid> DecisionWanted;

    /// <summary>The asset ids still missing their file, recorded until the person resolves them — so a restarted server can ask again.</summary>
    IReadOnlyList<Guid> PendingFor(Guid shootingId);

    /// <summary>True when this asset already has an unresolved notification.</summary>
    bool IsPending(Guid assetId);

    /// <summary>Asks, once, for the shooting's open document to report absences, raising the notification when one is found.</summary>
    void RequestDecision(Guid shootingId);

    /// <summary>
    /// Whether any open catalog has reported an absence at that file, regardless of its declared
    /// shooting. A shooting folder can hold more than one catalog competing for one shared state
    /// file, and a restored catalog serves a shooting other than its own — a question asked of any
    /// catalog that answers may be answered there, so in-turn work waits on the answer, not the
    /// label. <see cref="RequestDecision"/> raises the shooting's own answer. The
    /// delay exists so the asker's preview render waits for the report's edit to be written down.
    /// </summary>
    bool HasReported(string catalogPath);

    /// <summary>Waits up to the timeout for a report at that shooting, returning when one is made or the time is out. Ending the wait early matters: the caller must hold the tool's one Lightroom application, and must not hold the opening stage or the catalog edit for the whole wait.</summary>
    Task WaitForReportAsync(
        string catalogPath, TimeSpan timeout, CancellationToken cancellationToken = default);

    /// <summary>Claims the shooting's single answer, so two windows opened on the same notification cannot each raise the same dialog.</summary>
    bool TryClaim(Guid shootingId);

    /// <summary>Releases the claim, whether the dialog was handled, deferred, or its own close failed.</summary>
    void Release(Guid shootingId);

    /// <summary>
    /// Opens the shooting's catalog read-only and confirms the still-missing files are present
    /// there — no revalidation writing a record. Opens only if the catalog is not
    /// already open, and never saves it.
    /// </summary>
    Task ConfirmPresentAsync(
        Guid shootingId, IReadOnlyCollection<Guid> assetIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Acts on them and reports the named assets — their exact presence proofs — to the host:
    /// releasing the working files, deprecating the records of those the
    /// host confirms are out of every plan, and unregistering the named assets only when that confirmed
    /// absence follows from accepting the remix. With <paramref name="trash"/> the removed
    /// files go to the wastebasket instead of being deleted outright — the per-user default
    /// setting. Folder purging and shooting settlement are host-owned, not a dialog action.
    /// </summary>
    Task ResolveAsync(
        Guid shootingId, IReadOnlyCollection<Guid> assetIds, bool trash, CancellationToken cancellationToken = default);
}

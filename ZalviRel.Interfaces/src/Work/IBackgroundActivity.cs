using ZalviRel.Core.Enums;
using ZalviRel.Core.Storage.Transfer;
using ZalviRel.Core.Work;

namespace ZalviRel.Interfaces.Work;

/// <summary>The process's one list of what it is doing in the background.</summary>
/// <remarks>
/// Many thousands of small pieces run here — one per asset, one per render rendition, one per
/// catalogue upload — and a person cannot be told about each of them. An implementation turns
/// what it is <i>Started</i> and <i>Finished</i> with into one line per kind — how many are
/// waiting, how many running, how many finished, and (where there is a count to trust) how far
/// along and how fast. That is what <c>GET /api/jobs</c> returns and what the catalogue caches
/// (<see cref="ZalviRel.Interfaces.Repositories.ICatalogNotifier" />) are made of.
/// </remarks>
public interface IBackgroundActivity
{
    /// <summary>What is running, or was stopped, and not yet seen.</summary>
    IReadOnlyList<BackgroundJob> Jobs {get;}

    /// <summary>Raised whenever the line changes, on whatever thread made the change.</summary>
    /// <remarks>A consumer marshals to whatever thread its own UI needs; <c>RemediationQueue.StateChanged</c> does the same.</remarks>
    event Action Changed;

    /// <summary>
    /// Adds a job for a kind (creating the kind's line), and returns the key to <see cref="Finish"/> it with.
    /// </summary>
    Guid Start(BackgroundJobKind kind, string title);

    /// <summary>Nothing for the caller to lose — the line shows how the work is going, and is folded in eventually.</summary>
    void Report(Guid jobId, long processed, long total, string detail = null, TransferBytes bytes = null);

    /// <summary>
    /// Ends a job. With no <paramref name="errorCode"/> it is done and its record goes when the line is folded in;
    /// with one it is stopped, and the record stays.
    /// </summary>
    void Finish(Guid jobId, string errorCode = null);

    /// <summary>Lets go of a job once the caller has been told where its effects went — used when the next step owns the line.</summary>
    void Dismiss(Guid jobId);

    /// <summary>Ends a job that finished.</summary>
    public void FinishCompleted(Guid jobId) => Finish(jobId);
}

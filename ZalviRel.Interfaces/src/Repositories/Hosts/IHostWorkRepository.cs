using ZalviRel.Core.Models.Hosts;
using ZalviRel.Core.Work;

namespace ZalviRel.Interfaces.Repositories.Hosts;

/// <summary>
/// The cloud's work queue on the host's behalf — its claim table and its run record.
/// The poller reads these instead of deriving pending work from its sync bookkeeping; the
/// executor claims, runs, and reports through the same contracts.
/// <para/>
/// A claim admits one host per (kind, shooting) pair — two hosts racing compare-and-swap and only one wins.
/// A claim lapses at its expiry; a host extends the lease once per progress report, so
/// "no report inside the lease" is exactly what makes a vanished holder's work claimable again.
/// </summary>
public interface IHostWorkRepository
{
    /// <summary>Per-shooting work the host should pick up now — active shootings on the host's disk only.</summary>
    /// <remarks>
    /// Active shootings, newest first.
    /// </remarks>
    Task<IReadOnlyList<PendingHostWork>> GetPendingWorkAsync(
        Guid hostId,
        IReadOnlyCollection<HostWorkKind> kinds,
        IReadOnlyCollection<HostAnalyzerDescriptor> analyzers,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Claims a unit of work for the host — or, when it is already claimed, reports whether the standing
    /// claim belongs to the host (a held claim is re-extended: a retry of a request that succeeded but
    /// whose response was lost must not deny the holder its own work).
    /// </summary>
    /// <remarks>
    /// The compare-and-swap that makes many hosts safe in one event: a claim whose lease
    /// has lapsed is taken over on the spot, and a takeover replaces the previous holder and start since
    /// the old run cannot be reported anymore.
    /// </remarks>
    Task<bool> TryClaimAsync(
        HostWorkKind kind,
        Guid shootingId,
        Guid hostId,
        TimeSpan lease,
        CancellationToken cancellationToken = default);

    /// <summary>Releases a claim — only while the host still holds it, so a stale host cannot release another's work.</summary>
    Task ReleaseAsync(HostWorkKind kind, Guid shootingId, Guid hostId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens a run row for one execution and returns the id the host reports against.
    /// </summary>
    /// <remarks>
    /// Called once the host holds the claim and has enumerated the work, so the row says what the run is
    /// about rather than that something ran. Always paired with <see cref="FinishRunAsync"/>: a run that
    /// never reports a terminal outcome stays <c>Running</c> and is overtaken by the next run of the same
    /// pair. <paramref name="shootingTitle"/> is copied onto the row (<c>shooting_title</c>)
    /// for the same reason as the host name — nullable at the store, so a caller that cannot supply one
    /// leaves that column <c>NULL</c>.
    /// </remarks>
    Task<Guid> StartRunAsync(
        HostWorkKind kind,
        Guid shootingId,
        string? shootingTitle,
        Guid hostId,
        string? hostName,
        int total,
        CancellationToken cancellationToken = default);

    /// <summary>Reports progress for the run <see cref="StartRunAsync"/> opened.</summary>
    /// <remarks>
    /// Bounded per <c>done</c> and per run id: a host reports at most every two per cent of
    /// <paramref name="total"/>, so a run of N items costs about 50 round trips however large N is.
    /// </remarks>
    Task ReportRunAsync(Guid runId, int done, int total, CancellationToken cancellationToken = default);

    /// <summary>Records the run's terminal outcome with its final progress — the cloud's view of what happened.</summary>
    Task FinishRunAsync(Guid runId, WorkRunOutcome outcome, int done, CancellationToken cancellationToken = default);

    /// <summary>The most recent runs of any kind, newest first, at most <paramref name="limit"/> — across all hosts.</summary>
    Task<IReadOnlyList<WorkRun>> GetRecentRunsAsync(int limit, CancellationToken cancellationToken = default);

    /// <summary>
    /// Records that media processing had nothing left to report on the shooting — the poller's only premise for
    /// media readiness.
    /// </summary>
    Task SetMediaPublishedAsync(Guid shootingId, DateTime completedAt, CancellationToken cancellationToken = default);
}

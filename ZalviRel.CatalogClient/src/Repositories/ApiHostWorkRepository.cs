/*
 * Translates host work-queue operations into HTTP calls on the catalog API, with every method
 * delegating to one shared CatalogHttpClient under the relative "work/…" paths. A host fetches
 * pending work, claims a shooting for a lease, and later releases that claim, all keyed by kind,
 * shooting and host id. Run tracking is a separate chain: StartRunAsync returns a run id, and
 * ReportRunAsync and FinishRunAsync put that id into their URL path. Private records carry the
 * request bodies.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ZalviRel.CatalogClient.Http;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Models.Hosts;
using ZalviRel.Core.Work;
using ZalviRel.Interfaces.Repositories.Hosts;

namespace ZalviRel.CatalogClient.Repositories;

/// <summary>
/// <see cref="IHostWorkRepository"/> backed by the catalog <b>Api</b>, over HTTP.
/// </summary>
public sealed class ApiHostWorkRepository : IHostWorkRepository
{
    private readonly CatalogHttpClient _client;

    public ApiHostWorkRepository(CatalogHttpClient client)
    {
        _client = client;
    }

    #region IHostWorkRepository

    ///<inheritdoc/>
    public async Task<IReadOnlyList<PendingHostWork>> GetPendingWorkAsync(
        Guid hostId,
        IReadOnlyCollection<HostWorkKind> kinds,
        IReadOnlyCollection<HostAnalyzerDescriptor> analyzers,
        CancellationToken cancellationToken = default)
    {
        // Uses POST rather than GET so the kind and analyzer collections travel in the request
        // body instead of the query string.
        var items = await _client.PostAsync<PendingRequest, List<PendingHostWork>>(
            "work/pending", new PendingRequest(hostId, kinds, analyzers), cancellationToken);

        return items;
    }
    #endregion


    ///<inheritdoc/>
    public async Task<bool> TryClaimAsync(
        HostWorkKind kind,
        Guid shootingId,
        Guid hostId,
        TimeSpan lease,
        CancellationToken cancellationToken = default)
    {
        // The server's boolean reply is returned unchanged. The lease duration goes in the body as
        // a TimeSpan.
        var claimed = await _client.PostAsync<ClaimRequest, bool>(
            "work/claim", new ClaimRequest(kind, shootingId, hostId, lease), cancellationToken);

        return claimed;
    }

    ///<inheritdoc/>
    public async Task ReleaseAsync(
        HostWorkKind kind,
        Guid shootingId,
        Guid hostId,
        CancellationToken cancellationToken = default)
    {
        // Release carries no body. The shooting id goes in the path, while kind and host id go in
        // the query. Interpolating the enum writes its member name, not its numeric value.
        await _client.SendAsync(HttpMethod.Delete, $"work/claim/{shootingId}?kind={kind}&hostId={hostId}", cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<Guid> StartRunAsync(
        HostWorkKind kind, Guid shootingId, string shootingTitle, Guid hostId, string hostName, int total,
        CancellationToken cancellationToken = default)
    {
        // The returned id is the key that ReportRunAsync and FinishRunAsync place in
        // "work/runs/{runId}".
        var id = await _client.PostAsync<StartRunRequest, Guid>(
            "work/runs",
            new StartRunRequest(kind, shootingId, shootingTitle, hostId, hostName, total),
            cancellationToken);

        return id;
    }

    /// <inheritdoc/>
    public async Task ReportRunAsync(
        Guid runId, int done, int total, CancellationToken cancellationToken = default)
    {
        // Both counts are sent on every report. For example, done 40 and total 100 is a PUT to
        // work/runs/{runId} with both values.
        await _client.SendAsync(
            HttpMethod.Put,
            $"work/runs/{runId}",
            new ReportRunRequest(done, total),
            cancellationToken);
    }

    /// <inheritdoc/>
    public async Task FinishRunAsync(
        Guid runId, WorkRunOutcome outcome, int done, CancellationToken cancellationToken = default)
    {
        // Only the outcome and the final done count are sent. The total stays whatever was last
        // given at start or in a report.
        await _client.SendAsync(
            HttpMethod.Post,
            $"work/runs/{runId}/finish",
            new FinishRunRequest(outcome, done),
            cancellationToken);
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<WorkRun>> GetRecentRunsAsync(
        int limit, CancellationToken cancellationToken = default)
    {
        // A limit of 20 produces "work/runs?limit=20".
        return await _client.GetAsync<List<WorkRun>>($"work/runs?limit={limit}", cancellationToken);
    }

    /// <inheritdoc/>
    public async Task SetMediaPublishedAsync(
        Guid shootingId, DateTime completedAt, CancellationToken cancellationToken = default)
    {
        // Unlike the other calls, this body is a shared CatalogRequests type rather than a private
        // record.
        await _client.SendAsync(
            HttpMethod.Put,
            $"work/media-published/{shootingId}",
            new CatalogRequests.MediaPublished(completedAt),
            cancellationToken);
    }

    // Request bodies.

    private sealed record PendingRequest(Guid HostId, IReadOnlyCollection<HostWorkKind> Kinds, IReadOnlyCollection<HostAnalyzerDescriptor> Analyzers);
    private sealed record ClaimRequest(HostWorkKind Kind, Guid ShootingId, Guid HostId, TimeSpan Lease);
    private sealed record StartRunRequest(
        HostWorkKind Kind, Guid ShootingId, string ShootingTitle, Guid HostId, string HostName, int Total);
    private sealed record ReportRunRequest(int Done, int Total);
    private sealed record FinishRunRequest(WorkRunOutcome Outcome, int Done);
}

using System.Collections.Concurrent;
using System.Text.Json;
using ZalviRel.Core.Editing.Lightroom.Protocol.Answers;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Editors.Lightroom.Catalogs;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Editors.Lightroom;

/// <summary>
/// The removals the Lightroom catalog reports, held until they are decided. It owns its pending
/// state and its held-file persistence. See <see cref="ZalviRel.Interfaces.Editing.ILightroomRemovals"/>.
/// </summary>
public sealed partial class LightroomRemovals : ILightroomRemovals, IDisposable
{
    // The held file beside the catalog, which survives a restart.
    private const string HeldFileName = ".zalvirel-held.json";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // How long to wait between checks for the catalog report to arrive.
    private static readonly TimeSpan ReportPollInterval = TimeSpan.FromMilliseconds(200);

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<LightroomRemovals> _logger;

    // The removals the Lightroom catalog reports, kept until they are decided rather than confirmed
    // on the spot. A removal includes deleting photos, which cuts across wanting to keep working. It
    // is pending until the photographer confirms it, from an alert on the desk, in the desk itself,
    // or from the Shootings screen; or until enough of those assets are back in the catalog.
    private readonly ConcurrentDictionary<Guid, Pending> _pending = new();
    private readonly ConcurrentDictionary<Guid, byte> _claims = new();
    private readonly ConcurrentDictionary<string, byte> _reported = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LightroomRemovals(IServiceScopeFactory scopes, ILogger<LightroomRemovals> logger)
    {
        this._scopes = scopes;
        this._logger = logger;
    }

    /// <summary>Fires when a Lightroom removal arrives for a shooting.</summary>
    public event Action<Guid>? DecisionWanted;

    public IReadOnlyList<Guid> PendingFor(Guid shootingId)
    {
        return this._pending.TryGetValue(shootingId, out Pending? pending)
            ? pending.AssetIds
            : [];
    }

    /// <summary>
    /// Scans every shooting's pending list, so its cost grows with the total number of pending
    /// assets.
    /// </summary>
    public bool IsPending(Guid assetId) => this._pending.Values.Any(pending => pending.AssetIds.Contains(assetId));

    public void RequestDecision(Guid shootingId)
    {
        // Raises nothing for a shooting with no pending removal.
        if (this._pending.ContainsKey(shootingId))
        {
            this.DecisionWanted?.Invoke(shootingId);
        }
    }

    public bool HasReported(string catalogPath)
        => this._reported.Keys.Any(reported => LibraryRoots.PathsMatch(reported, catalogPath));

    public async Task WaitForReportAsync(
        string catalogPath,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        // Returns quietly on timeout; callers must check HasReported themselves. Cancellation
        // throws from the delay.
        while (!this.HasReported(catalogPath) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(ReportPollInterval, cancellationToken);
        }
    }

    /// <summary>
    /// A claim stops two callers deciding for the same shooting at once; ResolveAsync always
    /// releases it, even when nothing was pending.
    /// </summary>
    public bool TryClaim(Guid shootingId) => this._claims.TryAdd(shootingId, 0);

    public void Release(Guid shootingId) => this._claims.TryRemove(shootingId, out _);

    /// <summary>Measures a catalog's report against the assets it said were there.</summary>
    public async Task ReportAsync(LightroomPresenceReport report, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(report);

        // An empty report is still recorded as seen, so waiters stop polling, but there is nothing
        // to compare it against.
        if (report.AssetIds.Count > 0)
        {
            await this.CompareAsync(report, cancellationToken);
        }

        // Marked after the comparison, so a caller that sees the catalog as reported also sees its
        // pending state.
        this._reported.TryAdd(report.CatalogPath, 0);
    }

    // What the most recent report found missing, per open catalog. A catalog that was opened and has
    // not yet been seen at all is absent from this, which is not the same as it being present. The
    // report that last ran may have been started before the catalog finished loading, as the opening
    // one is, so a later report for a catalog supersedes it. The report names the catalog, so this
    // decides nothing it should not.
    //
    // The shooting is worked out only where something could come of it. These reports arrive on every
    // batch, and a shooting that no Lightroom catalog belongs to cannot be deleted from anywhere.
    private async Task CompareAsync(LightroomPresenceReport report, CancellationToken cancellationToken)
    {
        string? directory = Path.GetDirectoryName(report.CatalogPath);
        if (directory is null)
        {
            return;
        }

        string heldFile = Path.Combine(directory, HeldFileName);
        await this._gate.WaitAsync(cancellationToken);
        try
        {
            await using AsyncServiceScope scope = this._scopes.CreateAsyncScope();
            IAssetRepository assets = scope.ServiceProvider.GetRequiredService<IAssetRepository>();

            HeldFile? held = await this.ReadAsync(heldFile, cancellationToken);
            // The held file's shooting wins over a fresh lookup, so a catalog already tied to a
            // shooting keeps that owner even if the report's assets no longer point to exactly
            // one.
            Guid? owner = held?.ShootingId
                ?? await OwnerAsync(scope.ServiceProvider, report, cancellationToken);

            if (owner is not Guid shooting)
            {
                // Nobody holds this catalog, so no photograph could be held open on its behalf.
                return;
            }

            // The held set and the new report are merged, so an asset reported missing once stays
            // held even when a later report from an unloaded catalog omits it.
            HashSet<Guid> removed = [.. held?.Assets ?? [], .. report.AssetIds];

            // What the catalog still has stands. The file is rewritten from the union first, so the
            // removal outlives a restart whether or not anything of it was left to hold on to.
            List<Guid> stands = [.. removed.Except(report.AssetIds)];
            // Sorted so the pending list and the held file keep a stable order across reports with
            // the same content.
            List<Guid> present = stands.Count == 0
                ? []
                : (await assets.GetByIdsAsync(stands, cancellationToken))
                    .Where(asset => asset.ShootingId == shooting && asset.TrashedAt is null)
                    .Select(asset => asset.Id)
                    .Order()
                    .ToList();

            // Drops held assets the catalog reports again, or that now belong to another shooting
            // or are trashed; only assets still missing and still this shooting's own stay in the
            // file.
            removed.ExceptWith(stands.Except(present));
            await WriteAsync(heldFile, new HeldFile(shooting, [.. removed.Order()]), cancellationToken);

            if (present.Count == 0)
            {
                this._pending.TryRemove(shooting, out _);
                return;
            }

            this._pending[shooting] = new Pending(heldFile, present);

            // A catalog opening and emptying is about every one of its assets at once. There is
            // nothing in that for anyone to decide, and waiting would leave the alert up for as long
            // as the librarian has the catalog open.
            if (report.Reason is not LightroomPresenceReason.Connect)
            {
                this.DecisionWanted?.Invoke(shooting);
            }
        }
        finally
        {
            this._gate.Release();
        }
    }

    public async Task ResolveAsync(
        Guid shootingId,
        IReadOnlyCollection<Guid> assetIds,
        bool trash,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(assetIds);

        // The outer finally releases the claim even when waiting on the gate is cancelled.
        try
        {
            await this._gate.WaitAsync(cancellationToken);
            try
            {
                if (!this._pending.TryGetValue(shootingId, out Pending? pending))
                {
                    return;
                }

                // Only assets still pending are decided, so ids the caller passes that were never
                // pending, or were already resolved, are ignored.
                IReadOnlyList<Guid> decided = [.. assetIds.Intersect(pending.AssetIds)];

                // The photographer said the removal was intentional, so the decided assets go to
                // the trash.
                if (trash && decided.Count > 0)
                {
                    // Trashing happens before the held file is rewritten; if it throws, the file
                    // and the pending state stay as they were.
                    await using (AsyncServiceScope scope = this._scopes.CreateAsyncScope())
                    {
                        await scope.ServiceProvider.GetRequiredService<IAssetTrashService>()
                            .TrashAsync(decided, cancellationToken);
                    }
                }

                // Whatever is left of the removal is remembered until the catalog is back over it.
                HeldFile? held = await this.ReadAsync(pending.HeldFile, cancellationToken);
                // With no readable held file, nothing is rewritten, and only the in-memory pending
                // state is cut down.
                if (held is not null)
                {
                    await WriteAsync(
                        pending.HeldFile,
                        held with { Assets = [.. held.Assets.Except(decided)] },
                        cancellationToken);
                }

                this.Unpend(shootingId, pending, decided);
            }
            finally
            {
                this._gate.Release();
            }
        }
        finally
        {
            this.Release(shootingId);
        }
    }

    public async Task ConfirmPresentAsync(
        Guid shootingId,
        IReadOnlyCollection<Guid> assetIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(assetIds);

        await this._gate.WaitAsync(cancellationToken);
        try
        {
            if (this._pending.TryGetValue(shootingId, out Pending? pending))
            {
                // Unlike ResolveAsync, the held file is left alone here; the next report rewrites
                // it from what the catalog then has.
                this.Unpend(shootingId, pending, assetIds);
            }
        }
        finally
        {
            this._gate.Release();
        }
    }

    // The shooting a Lightroom catalog belongs to, where it is one that ZalviRel knows.
    private static async Task<Guid?> OwnerAsync(
        IServiceProvider services,
        LightroomPresenceReport report,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<Asset> assets = await services.GetRequiredService<IAssetRepository>()
            .GetByIdsAsync(report.AssetIds, cancellationToken);

        // Only a report whose assets all share a single shooting names an owner; an empty report,
        // unknown ids or a mix across shootings yield none.
        if (assets.Select(asset => asset.ShootingId).Distinct().ToList() is not [{ } candidate])
        {
            return null;
        }

        Shooting? shooting = await services.GetRequiredService<IShootingRepository>()
            .GetByIdAsync(candidate, cancellationToken);
        if (shooting is null || shooting.Kind == ShootingKind.Unsorted)
        {
            // A rebuildable working file has no importer's intent, so the failsafe that watches
            // for mass removals does not belong there. The index notices on its own.
            return null;
        }

        string? catalogPath = await LightroomSync.CatalogOfAsync(services, candidate, cancellationToken);
        // The catalog must also be the one recorded for that shooting, so another catalog holding
        // the same assets decides nothing for it.
        return catalogPath is not null && LibraryRoots.PathsMatch(catalogPath, report.CatalogPath)
            ? candidate
            : null;
    }

    // A held file that cannot be read counts as never having seen the catalog. The report is then
    // taken at its word that the photographs are not there, rather than there being no way to say
    // so at all. A missing file is not a fault and is not worth saying for one.
    private async Task<HeldFile?> ReadAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            string json = await File.ReadAllTextAsync(path, cancellationToken);
            HeldFile? held = JsonSerializer.Deserialize<HeldFile>(json, Json);
            // A file that parses but has no assets list or an empty shooting id counts as
            // unreadable too.
            if (held?.Assets is not null && held.ShootingId != Guid.Empty)
            {
                return held;
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            LogHeldFileUnreadable(this._logger, path, exception);
            return null;
        }

        LogHeldFileUnreadable(this._logger, path, null);
        return null;
    }

    private static async Task WriteAsync(string path, HeldFile held, CancellationToken cancellationToken)
    {
        // Written through a temporary, so the file that a crash could catch is one of the two whole
        // versions rather than a mixture of them.
        string temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(held, Json), cancellationToken);
        // The move replaces the target in one step, so readers see either the old or the new
        // contents.
        File.Move(temporary, path, overwrite: true);
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "The Lightroom catalog memory {Path} cannot be read; the catalog counts as never seen.")]
    private static partial void LogHeldFileUnreadable(ILogger logger, string path, Exception? exception);

    // Called with the gate held, so no comparison runs while the resolved assets are removed.
    private void Unpend(Guid shootingId, Pending pending, IEnumerable<Guid> assetIds)
    {
        // When every pending asset is resolved, the shooting leaves the pending set entirely
        // rather than keeping an empty list.
        List<Guid> remaining = [.. pending.AssetIds.Except(assetIds)];
        if (remaining.Count == 0)
        {
            this._pending.TryRemove(shootingId, out _);
            return;
        }

        // A new record replaces the old one instead of changing it, since PendingFor hands out the
        // list to callers without holding the gate.
        this._pending[shootingId] = pending with { AssetIds = remaining };
    }

    /// <summary>Disposes the gate.</summary>
    public void Dispose() => this._gate.Dispose();

    // What a catalog is known to be missing. Kept beside the catalog it was measured from, so that a
    // shooting import that crashes before deciding still finds the removal on its next run.
    private sealed record HeldFile(Guid ShootingId, IReadOnlyList<Guid> Assets);

    private sealed record Pending(string HeldFile, IReadOnlyList<Guid> AssetIds);
}

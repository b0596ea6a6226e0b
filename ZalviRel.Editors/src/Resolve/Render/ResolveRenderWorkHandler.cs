using ZalviRel.Core.Configuration;
using ZalviRel.Core.Editing.Resolve;
using ZalviRel.Core.Editing.Resolve.Render;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Renders;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Models.Renders;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Renders;
using ZalviRel.Core.Storage.Transfer;
using ZalviRel.Core.Work;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Editing.Resolve;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Hosts;
using ZalviRel.Interfaces.Storage;
using ZalviRel.Interfaces.Work;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace ZalviRel.Editors.Resolve.Render;

/// <summary>Renders the orders waiting for this device and sends the files to the cloud storage.</summary>
/// <remarks>
/// <para>
/// Which order comes next is the repository's call; nothing is picked in memory here.
/// </para>
/// <para>
/// Resolve is not driven from here at all. <see cref="IResolveRenderBridge"/> asks the one running
/// on this device to render, or, with nothing running, starts Resolve headless first, and this only
/// follows the job the bridge started. A Resolve started here is quit once the orders are done.
/// </para>
/// <para>
/// When Resolve is not ready for an order, the order goes back to waiting and the shooting is left
/// alone for <see cref="RestAfterBusy"/>.
/// </para>
/// </remarks>
public sealed partial class ResolveRenderWorkHandler : IHostWorkHandler
{
    /// <summary>How long a shooting is left alone after Resolve was not ready for it.</summary>
    public static readonly TimeSpan RestAfterBusy = TimeSpan.FromMinutes(10);

    private const int StallsBeforeGivingUp = 3;

    private static readonly TimeSpan ProgressWriteInterval = TimeSpan.FromSeconds(30);

    private readonly string _stagingRoot;
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<ResolveRenderWorkHandler> _logger;
    private readonly IBackgroundActivity? _activity;
    private readonly TimeProvider _time;
    private readonly TimeSpan _poll;
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _resting = new();

    /// <summary>Creates the handler for one DaVinci Resolve.</summary>
    /// <param name="scopes">Opens a scope per run.</param>
    /// <param name="logger">Logs the orders it sends and the ones it could not finish.</param>
    /// <param name="time">Reads "now", and waits between polls and for the render — a test's clock.</param>
    /// <param name="activity">Shows the render beside the host's other background jobs; none disables it.</param>
    /// <param name="pollInterval">How often a running render is read back; ten seconds by default.</param>
    /// <param name="stagingRoot">Where a render is finished before it is moved; under the app data folder by default.</param>
    public ResolveRenderWorkHandler(
        IServiceScopeFactory scopes,
        ILogger<ResolveRenderWorkHandler> logger,
        TimeProvider? time = null,
        IBackgroundActivity? activity = null,
        TimeSpan? pollInterval = null,
        string? stagingRoot = null)
    {
        _scopes = scopes;
        _logger = logger;
        _activity = activity;
        _stagingRoot = stagingRoot ?? Path.Combine(AppDirectories.DataDirectory, "Resolve", "Renders");
        _time = time ?? TimeProvider.System;
        _poll = pollInterval ?? TimeSpan.FromSeconds(10);
    }

    /// <inheritdoc />
    public HostWorkKind Kind => HostWorkKind.Render;

    /// <summary>The DaVinci Resolve this device asks about itself, whichever this host is.</summary>
    public bool RequiresAcceptWork => false;

    /// <inheritdoc />
    public bool CanTake(Guid shootingId) => !_resting.TryGetValue(shootingId, out var restUntil) || restUntil <= _time.GetUtcNow();

    /// <inheritdoc />
    public async Task<bool> RunAsync(Guid shootingId, IProgress<HostWorkProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        var run = new Run(scope.ServiceProvider, shootingId, progress);
        var released = false;

        try
        {
            while (await run.Orders.GetNextAsync(HostIdentity.Id, shootingId, cancellationToken) is { } order)
            {
                var outcome = await RenderAsync(run, order, cancellationToken);
                if (outcome is Outcome.Rest)
                {
                    // The rest is keyed by shooting, not by order: every order of this shooting
                    // waits out the same ten minutes, and CanTake refuses the shooting until then.
                    _resting[shootingId] = _time.GetUtcNow() + RestAfterBusy;
                    // A rest hands nothing back, so originals fetched for this shooting stay here
                    // for the pass that comes after the rest.
                    released = true;
                    return false;
                }
            }

            return true;
        }
        finally
        {
            // Only originals this pass fetched are handed back — not ones kept for the next pass,
            // and not after a cancellation.
            if (run.FetchedShoot && !released && !cancellationToken.IsCancellationRequested)
            {
                await ReleaseQuietlyAsync(run);
            }

            // Only a Resolve this host started is asked to go — one someone was already using stays open.
            if (run.StartedResolve)
            {
                await QuitQuietlyAsync(run.Bridge);
            }
        }
    }

    /// <summary>Renders one order, then reads the job back until it is known to have ended.</summary>
    /// <returns><see cref="Outcome.Next"/> to take the next order now; <see cref="Outcome.Rest"/> to stop.</returns>
    private async Task<Outcome> RenderAsync(Run run, RenderOrder order, CancellationToken cancellationToken)
    {
        var job = _activity?.Start(BackgroundJobKind.ResolveRender, $"{order.ShootingTitle} · {order.TimelineName}");
        try
        {
            if (!await run.Orders.UpdateAsync(order.Id, new RenderOrderProgress(RenderOrderStatus.Rendering, 0), cancellationToken))
            {
                // Another editor's host got to the order first.
                return Outcome.Next;
            }

            // From here on every ending of the order, including a thrown error, finishes the
            // background job entry in the finally below.
            return await RenderOrderAsync(run, order, job, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation is the host's own stop, not the order's fault: the order goes back to
            // waiting with CancellationToken.None, since the token passed in is already cancelled
            // and would abort this write too.
            await run.Orders.UpdateAsync(order.Id, new RenderOrderProgress(RenderOrderStatus.Waiting, 0), CancellationToken.None);
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception fails only this order and the loop goes on to the next one, so
            // one bad timeline does not end the pass.
            LogRenderFailed(_logger, ex, order.Id);
            return await FailAsync(run, order, "render.failed", ex.Message);
        }
        finally
        {
            if (job is { } id)
            {
                _activity?.Finish(id);
            }
        }
    }

    private async Task<Outcome> RenderOrderAsync(Run run, RenderOrder order, Guid? job, CancellationToken cancellationToken)
    {
        // Resolve has to be open before the project can be asked for: it is what knows where the
        // editor's workspace is and where each project lives, and the one being rendered is kept
        // there rather than put anywhere at random.
        if (!run.Bridge.IsRunning())
        {
            if (!await run.Bridge.StartHeadlessAsync(cancellationToken))
            {
                return await FailAsync(run, order, "render.resolve_not_started", null);
            }

            run.StartedResolve = true;
        }

        // The originals first: the render reads them. The host copies the whole shooting back
        // rather than the clips this timeline uses — the transfer only copies what is missing, so
        // what is already here costs nothing. The shooting only counts as fetched, and is handed
        // back afterwards, when this device had none of its originals.
        if (!run.FetchedShoot
            && !(await run.Inventory.GetPresenceForShootingAsync(run.ShootingId, cancellationToken)).Any(presence => HostIdentity.IsThisMachine(presence.HostId)))
        {
            // This check runs once per pass: after the first order sets the flag, later orders
            // skip the inventory lookup. A device that already held some of the originals never
            // counts as having fetched them, so they are not handed back.
            run.FetchedShoot = true;
        }

        // The restore runs for every order even when the shooting is already here, because copying
        // only what is missing makes the repeat cheap.
        var restored = await run.Copies.RestoreAsync(run.ShootingId, false, null, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (restored.Cancelled || restored.Failed.Count > 0)
        {
            // A restore cancelled other than by the host's stop fails the order, so an empty
            // failure list can give an empty detail.
            return await FailAsync(run, order, "render.originals_missing", string.Join(", ", restored.Failed.Select(failure => failure.FileName)));
        }

        // Open rather than render: an already-open project keeps its unsaved edits and its current
        // timeline and opens nothing else over it, which is what the editor asked for.
        var opened = await run.Editing.OpenForRenderAsync(run.ShootingId, cancellationToken);
        switch (opened.Status)
        {
            case DaVinciResolveOpenStatus.Busy:
                // Resolve is busy. The order goes back untouched, so the next pass picks
                // it up rather than charging it for an editor being busy.
                return await WaitAsync(run, order, cancellationToken);

            case DaVinciResolveOpenStatus.ProjectFileUnavailable:
                return await FailAsync(run, order, "render.project_unavailable", opened.ErrorDetail);

            case DaVinciResolveOpenStatus.NoAssets:
                return await FailAsync(run, order, "render.originals_missing", opened.ErrorDetail);

            case DaVinciResolveOpenStatus.NotRunning:
            case DaVinciResolveOpenStatus.ScriptingUnavailable:
                return await FailAsync(run, order, "render.resolve_not_started", opened.ErrorDetail);

            // Any status this switch does not name fails the order as a general render failure;
            // only Opened falls through to render.
            default:
                return await FailAsync(run, order, "render.failed", opened.ErrorDetail);

            case DaVinciResolveOpenStatus.Opened:
                break;
        }

        // The render has to land back in the project's render folder.
        var location = await run.Editing.LocateProjectAsync(run.ShootingId, cancellationToken);

        // Everything is rendered into its own folder first and only the finished file is carried
        // over into the project.
        var staging = Path.Combine(_stagingRoot, order.Id.ToString("N"));
        string fileName;
        try
        {
            // The staging folder is named by the order id in "N" form, so two orders never share
            // one, and a retry of the same order reuses and then deletes its folder.
            Directory.CreateDirectory(staging);

            var rendered = await RenderIntoAsync(run, order, location.ProjectName, staging, job, cancellationToken);
            if (rendered.Outcome is { } ended)
            {
                // Every early ending still passes through the finally, so the staging folder is
                // deleted whether the order waited, failed or moved on.
                return ended;
            }

            fileName = rendered.FileName!;
            Directory.CreateDirectory(location.RenderFolder);
            // overwrite: true replaces a file of the same name in the render folder; the name
            // carries the requested minute, so only a repeat of the same request collides.
            File.Move(Path.Combine(staging, fileName), Path.Combine(location.RenderFolder, fileName), overwrite: true);
        }
        finally
        {
            DeleteQuietly(staging);
        }

        // The order is marked Uploading at 100 percent before the upload, so a failed upload leaves
        // the rendered file's name recorded on the order.
        if (!await run.Orders.UpdateAsync(order.Id, new RenderOrderProgress(RenderOrderStatus.Uploading, 100, OutputFileName: fileName), cancellationToken))
        {
            // A false update means the order is no longer this host's, so nothing is uploaded or
            // marked done for it.
            return Outcome.Next;
        }

        // The push sends the shooting, not only this file; the render folder has to hold the file
        // before this call for it to be included.
        var uploaded = await run.Transfers.PushAsync(run.ShootingId, progress: null, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (uploaded.Cancelled || uploaded.Failed.Count > 0)
        {
            return await FailAsync(run, order, "render.upload_incomplete", string.Join(", ", uploaded.Failed.Select(failure => failure.FileName)));
        }

        await run.Orders.UpdateAsync(order.Id, new RenderOrderProgress(RenderOrderStatus.Done, 100, OutputFileName: fileName), cancellationToken);
        LogRendered(_logger, order.Id, fileName);
        return Outcome.Next;
    }

    /// <summary>Asks the bridge for the timeline's render, follows the job, and points the stop call at what ran.</summary>
    /// <returns>
    /// What one timeline produced, or the ending the whole pass has to take — waiting, failing, or
    /// starting the next timeline rather than following this one.
    /// </returns>
    private async Task<Rendered> RenderIntoAsync(Run run, RenderOrder order, string projectName, string staging, Guid? job, CancellationToken cancellationToken)
    {
        var started = await run.Bridge.StartAsync(new ResolveRenderRequest(projectName, order.TimelineName, order.PresetName, order.MarkIn, order.MarkOut, staging, FileNameOf(order)), cancellationToken);

        if (started.Status is BridgeStatus.Busy)
        {
            // Another of this device's stages is using Resolve right now; the order goes back to
            // waiting.
            return new Rendered(await WaitAsync(run, order, cancellationToken), null);
        }

        // A success without a job id is treated as a failure, since there is nothing to follow or
        // stop.
        if (started.Status is not BridgeStatus.Ok || started.JobId is not { } jobId)
        {
            // Only the two reasons shown get their own codes; any other reason, including null,
            // becomes render.failed.
            return new Rendered(await FailAsync(run, order, started.Reason switch
            {
                "timeline_missing" => "render.timeline_missing",
                "preset_missing" => "render.preset_missing",
                _ => "render.failed",
            }, started.Message), null);
        }

        var completed = false;
        try
        {
            if (await FollowAsync(run, order, projectName, jobId, started.Marks, job, cancellationToken) is { } ended)
            {
                return new Rendered(ended, null);
            }

            // Completed does not promise a file — so the finished render is looked for rather than
            // taken on trust, and the order fails where no file can be delivered instead of being
            // marked done without one.
            completed = true;
        }
        finally
        {
            // The job is stopped on every ending but a completed render: a cancelled, failed,
            // stalled or thrown follow-up never leaves Resolve rendering an order nobody tracks.
            if (!completed)
            {
                await StopQuietlyAsync(run.Bridge, projectName, jobId, started.Marks);
            }
        }

        // The name Resolve reports wins; the requested name is only the fallback when the bridge
        // reports none.
        var fileName = started.OutputFileName ?? FileNameOf(order);
        if (!File.Exists(Path.Combine(staging, fileName)))
        {
            return new Rendered(await FailAsync(run, order, "render.failed", fileName), null);
        }

        return new Rendered(null, fileName);
    }

    /// <summary>Reads a running job back until it is known to have ended.</summary>
    /// <returns>What the pass should do instead; <see langword="null"/> once the render is finished.</returns>
    private async Task<Outcome?> FollowAsync(Run run, RenderOrder order, string projectName, string jobId, ResolveTimeline? marks, Guid? job, CancellationToken cancellationToken)
    {
        // Progress writes are timed from the start of following, so the first write can come at
        // the earliest one interval in.
        var progressedAt = _time.GetUtcNow();

        // The percentage last written down, which is what the writes track.
        var writtenAt = 0;

        // Resolve says when it is done; being quiet about it for a while is a failure rather than
        // somewhere to sit forever.
        var stalls = 0;

        while (true)
        {
            // The wait comes before the first read, so even a render that finishes at once is seen
            // only after one poll interval.
            await Task.Delay(_poll, _time, cancellationToken);

            // The order may have been withdrawn since the last read.
            var current = await run.Orders.GetAsync(order.Id, cancellationToken);
            // A missing order, a null current, does not stop the follow-up; only an explicit
            // cancellation does.
            if (current?.Status is RenderOrderStatus.Cancelled)
            {
                return Outcome.Next;
            }

            var reading = await run.Bridge.GetProgressAsync(projectName, jobId, marks, cancellationToken);
            if (reading.Status is not BridgeStatus.Ok)
            {
                return await FailAsync(run, order, "render.failed", reading.Message);
            }

            switch (reading.State)
            {
                case ResolveRenderState.Rendering:
                    // Stalls are counted in a row: any reading of Rendering starts the count over,
                    // so three stalled readings with a rendering one between them do not fail the
                    // order.
                    stalls = 0;
                    break;

                case ResolveRenderState.Complete:
                    return null;

                case ResolveRenderState.Stalled:
                    // Nothing is reaching Resolve at all.
                    if (++stalls >= StallsBeforeGivingUp)
                    {
                        return await FailAsync(run, order, "render.failed", reading.Error ?? reading.State.ToString());
                    }
                    break;

                case ResolveRenderState.Cancelled:
                    // A cancellation seen inside Resolve is written to the order as cancelled,
                    // rather than failed, before moving on.
                    await run.Orders.CancelAsync(order.Id, cancellationToken);
                    return Outcome.Next;

                default:
                    return await FailAsync(run, order, "render.failed", reading.Error ?? reading.State.ToString());
            }

            run.Progress?.Report(new HostWorkProgress(reading.Percent, 100));
            if (job is { } id)
            {
                _activity?.Report(id, processed: reading.Percent, total: 100);
            }

            // Twice a minute, and only when the number actually moves: each write is an update to
            // a row every open list of orders is subscribed to.
            if (reading.Percent != writtenAt && _time.GetUtcNow() - progressedAt >= ProgressWriteInterval)
            {
                writtenAt = reading.Percent;
                progressedAt = _time.GetUtcNow();
                if (!await run.Orders.UpdateAsync(order.Id, new RenderOrderProgress(RenderOrderStatus.Rendering, reading.Percent), cancellationToken))
                {
                    // No longer taken by this host: the row is gone or someone else's.
                    return Outcome.Next;
                }
            }
        }
    }

    /// <summary>Puts an order back untouched, for when Resolve is not ready yet.</summary>
    private static async Task<Outcome> WaitAsync(Run run, RenderOrder order, CancellationToken cancellationToken)
    {
        // The update's result is ignored: whether or not the row still exists, the pass rests.
        await run.Orders.UpdateAsync(order.Id, new RenderOrderProgress(RenderOrderStatus.Waiting, 0), cancellationToken);
        return Outcome.Rest;
    }

    /// <summary>Marks an order failed and moves on.</summary>
    private async Task<Outcome> FailAsync(Run run, RenderOrder order, string code, string? detail)
    {
        LogOrderFailed(_logger, order.Id, code, detail);

        // The failure is written with CancellationToken.None so it is recorded even when the pass
        // is being cancelled, and it keeps the last known percentage of the order.
        await run.Orders.UpdateAsync(order.Id, new RenderOrderProgress(RenderOrderStatus.Failed, order.Percent, ErrorCode: code, ErrorDetail: detail), CancellationToken.None);

        return Outcome.Next;
    }

    /// <summary>Hands the shooting back, whatever the reason it is not needed here any more.</summary>
    private async Task ReleaseQuietlyAsync(Run run)
    {
        try
        {
            // A failed release is only logged, never rethrown, so it cannot hide the result or
            // exception of the pass.
            await run.Copies.ReleaseAsync(run.ShootingId, CancellationToken.None);
        }
        // A release that fails leaves the originals on this device.
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogReleaseFailed(_logger, ex, run.ShootingId);
        }
    }

    /// <summary>Stops a job that a bridge has already started, whatever is asking for the stop.</summary>
    private async Task StopQuietlyAsync(IResolveRenderBridge bridge, string projectName, string jobId, ResolveTimeline? marks)
    {
        try
        {
            // CancellationToken.None is used because the stop is often reached from a
            // cancellation, whose token would cancel the stop itself.
            await bridge.StopAsync(projectName, jobId, marks, CancellationToken.None);
        }
        // A Resolve that has vanished is what the next attempt is going to find out anyway.
        catch (Exception ex)
        {
            LogStopFailed(_logger, ex);
        }
    }

    /// <summary>Deletes a render's staging folder.</summary>
    private void DeleteQuietly(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            LogStagingNotDeleted(_logger, ex, folder);
        }
    }

    /// <summary>Quits a Resolve this host started, once its renders are sent.</summary>
    private async Task QuitQuietlyAsync(IResolveRenderBridge bridge)
    {
        try
        {
            // Quitting also runs after a cancellation or a thrown error, so a Resolve this host
            // started is never left running.
            await bridge.QuitAsync(CancellationToken.None);
        }
        // A Resolve already closed by hand is the same outcome.
        catch (Exception ex)
        {
            LogQuitFailed(_logger, ex);
        }
    }

    /// <summary>
    /// The finished render's file name: the timeline, with the minute it was asked for — the same
    /// timeline rendered now and again next week gets a file of its own, inside Resolve and here.
    /// </summary>
    internal static string FileNameOf(RenderOrder order) =>
        LibraryPathBuilder.SanitizeSegment($"{order.TimelineName} {order.RequestedAt.ToLocalTime():yyyy-MM-dd HH-mm}");

    [LoggerMessage(Level = LogLevel.Information, Message = "Render order {OrderId} rendered {FileName} and sent it to the cloud storage.")]
    private static partial void LogRendered(ILogger logger, Guid orderId, string fileName);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Render order {OrderId} failed: {Code} {Detail}")]
    private static partial void LogOrderFailed(ILogger logger, Guid orderId, string code, string? detail);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Render order {OrderId} ended in an unexpected error.")]
    private static partial void LogRenderFailed(ILogger logger, Exception exception, Guid orderId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The originals of shooting {ShootingId} stay on this device after its render.")]
    private static partial void LogReleaseFailed(ILogger logger, Exception exception, Guid shootingId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "A render could not be stopped in Resolve.")]
    private static partial void LogStopFailed(ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The render staging folder {Folder} could not be deleted.")]
    private static partial void LogStagingNotDeleted(ILogger logger, Exception exception, string folder);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Resolve, started for a render, could not be quit.")]
    private static partial void LogQuitFailed(ILogger logger, Exception exception);

    /// <summary>How one timeline's render came out, for the caller.</summary>
    /// <param name="Outcome">Set when the pass ends instead: waiting, failing, or taking the next timeline.</param>
    /// <param name="FileName">The finished render's file name, when there is one to put into the project.</param>
    private sealed record Rendered(Outcome? Outcome, string? FileName);

    /// <summary>What to do after one order finishes.</summary>
    private enum Outcome
    {
        /// <summary>Take the next order now.</summary>
        Next,

        /// <summary>Stop for a while — Resolve is not ready for the order yet.</summary>
        Rest,
    }

    /// <summary>One run's services and state within a scope's lifetime.</summary>
    private sealed class Run
    {
        /// <summary>
        /// All services come from the pass's own scope and live only as long as it, so nothing from
        /// one pass is carried into the next.
        /// </summary>
        public Run(IServiceProvider services, Guid shootingId, IProgress<HostWorkProgress>? progress)
        {
            ShootingId = shootingId;
            Progress = progress;
            Orders = services.GetRequiredService<IRenderOrderRepository>();
            Bridge = services.GetRequiredService<IResolveRenderBridge>();
            Editing = services.GetRequiredService<IDaVinciResolveEditingService>();
            Copies = services.GetRequiredService<ILocalCopyService>();
            Inventory = services.GetRequiredService<IHostInventoryRepository>();
            Transfers = services.GetRequiredService<IShootingTransferService>();
        }

        public Guid ShootingId { get; }

        public IProgress<HostWorkProgress>? Progress { get; }

        public IRenderOrderRepository Orders { get; }

        public IResolveRenderBridge Bridge { get; }

        public IDaVinciResolveEditingService Editing { get; }

        public ILocalCopyService Copies { get; }

        public IHostInventoryRepository Inventory { get; }

        public IShootingTransferService Transfers { get; }

        /// <summary>Set once this host started Resolve itself — only that one is asked to quit.</summary>
        public bool StartedResolve { get; set; }

        /// <summary>Set once this pass fetched the shooting's originals to this device, so they are handed back afterwards.</summary>
        public bool FetchedShoot { get; set; }
    }
}

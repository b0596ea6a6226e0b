using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalviRel.Core.Editing.Lightroom.Protocol;
using ZalviRel.Core.Editing.Lightroom.Protocol.Commands;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Work;
using ZalviRel.Editors.Lightroom.Catalogs;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Work;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Editors.Lightroom.Looks;

/// <summary>
/// Gets a shooting's looks out of Lightroom, and reports progress while it does.
/// </summary>
public sealed partial class LightroomLooksWorkHandler : IHostWorkHandler
{
    private readonly ILightroomBridge _bridge;
    private readonly LightroomSync _sync;
    private readonly LightroomLooks _looks;
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<LightroomLooksWorkHandler> _logger;
    private readonly ILightroomRemovals? _removals;
    private readonly TimeSpan _progressInterval;

    /// <summary>
    /// How many renders can go by without the count of pictures still owed coming down before the
    /// handler stops.
    /// </summary>
    private const int SilentRoundsBeforeGivingUp = 6;

    public LightroomLooksWorkHandler(
        ILightroomBridge bridge,
        LightroomSync sync,
        LightroomLooks looks,
        IServiceScopeFactory scopes,
        ILogger<LightroomLooksWorkHandler> logger,
        TimeSpan? progressInterval = null,
        ILightroomRemovals? removals = null)
    {
        _bridge = bridge;
        _sync = sync;
        _looks = looks;
        _scopes = scopes;
        _logger = logger;
        _removals = removals;
        // Sets both how often progress is polled and how often it is re-reported while the send is
        // pending.
        _progressInterval = progressInterval ?? TimeSpan.FromSeconds(20);
    }

    public HostWorkKind Kind => HostWorkKind.Looks;

    public bool RequiresAcceptWork => false;

    /// <summary>
    /// Whether the editor can be asked for this shooting right now.
    /// </summary>
    /// <remarks>
    /// Lightroom has to be connected with the expected protocol, any pending removals for its
    /// catalog have to be reported, the shooting has to be watched, and it must not be resting.
    /// </remarks>
    public bool CanTake(Guid shootingId)
    {
        // A missing removals service does not block; only a removals service that reports false
        // for this catalog does.
        if (!_bridge.IsConnected
            || _bridge.Plugin is not { Protocol: LightroomBridgeProtocol.Version } current
            || _removals?.HasReported(current.CatalogPath) == false
            || !_sync.Watched.Contains(shootingId))
        {
            return false;
        }

        return !_looks.IsResting(shootingId);
    }

    /// <summary>
    /// Returns false when Lightroom could not be asked, stopped being available, or kept owing the
    /// same pictures; true when the shooting is gone or every look came back.
    /// </summary>
    public async Task<bool> RunAsync(Guid shootingId,
        IProgress<HostWorkProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The first load passes true and later polls pass false; a missing shooting is reported as
        // success because there is nothing left to render.
        if (await LoadContextAsync(shootingId, true, cancellationToken) is not { } shooting)
        {
            return true;
        }

        var unsorted = shooting.Shooting.Kind == ShootingKind.Unsorted;

        // Nothing open means nothing to send, but resting and throwaway cleanup still apply.
        if (shooting.OpenIds.Count == 0)
        {
            return await FinishAsync(shooting, cancellationToken);
        }

        var total = shooting.OpenIds.Count;

        progress?.Report(new HostWorkProgress(0, total));

        if (!await SendOpenAsync(shooting, progress, cancellationToken))
        {
            return false;
        }

        // remaining only ever goes down; it is the lowest owed count seen so far.
        var remaining = total;
        var silentRounds = 0;
        while (remaining > 0)
        {
            // The wait comes before each check, so the first poll is one full interval after the
            // send.
            await Task.Delay(_progressInterval, cancellationToken);

            // Lightroom went away, moved to another catalog, or the shooting is resting: nobody is
            // left here to finish it.
            if (!CanTake(shootingId))
            {
                return false;
            }

            // A shooting that disappears while polling counts as done, not as a failure.
            if (await LoadContextAsync(shootingId, false, cancellationToken) is not { } current)
            {
                return true;
            }

            // Progress counts the pictures no longer open, out of everything first asked for.
            var ready = current.OpenIds.Count;
            // Math.Max keeps the reported count from going negative if more pictures are open now
            // than at the start, e.g. total 10 and 12 open reports 0 of 10.
            progress?.Report(new HostWorkProgress(Math.Max(0, total - ready), total));

            if (ready == 0)
            {
                return await FinishAsync(current, cancellationToken);
            }

            // A round with no drop in the owed count (or a rise) counts as silent; only a drop
            // resets the streak and lowers the bar the next round is measured against.
            if (ready >= remaining)
            {
                // With the default 20-second interval, six silent rounds in a row end the run
                // after about two minutes without progress.
                if (++silentRounds >= SilentRoundsBeforeGivingUp)
                {
                    // Unsorted's throwaway catalog is dropped even when giving up, so a stalled
                    // run does not leave it behind.
                    if (unsorted)
                    {
                        await _looks.FinishThrowawayAsync(cancellationToken);
                    }

                    return false;
                }
            }
            else
            {
                silentRounds = 0;
                remaining = ready;
            }
        }

        return true;
    }

    /// <summary>
    /// Called once nothing is open any more.
    /// </summary>
    private async Task<bool> FinishAsync(RenderContext context, CancellationToken cancellationToken)
    {
        // A shooting that still owes looks rests before it is taken again.
        if (context.Owed > 0)
        {
            _looks.Rest(context.Shooting.Id);
        }

        // Unsorted's catalog and previews are thrown away once it is done.
        if (context.Shooting.Kind == ShootingKind.Unsorted)
        {
            await _looks.FinishThrowawayAsync(cancellationToken);
        }

        return true;
    }

    private async Task<bool> SendOpenAsync(RenderContext context,
        IProgress<HostWorkProgress>? progress,
        CancellationToken cancellationToken)
    {
        // No catalog, or Lightroom pointed at another one, means nothing can be sent now.
        if (context.Catalog is not { } catalog || _bridge.Plugin?.CatalogPath is not { } current
            || !LibraryRoots.PathsMatch(current, catalog))
        {
            return false;
        }

        // Unsorted only sends the pictures that are still open.
        IReadOnlyList<LightroomOpenPhoto> open;
        if (context.Shooting.Kind == ShootingKind.Unsorted)
        {
            // Other shootings send every present picture, and the open ids travel separately in
            // the command.
            open = [.. context.Present.Where(photo => context.OpenIds.Contains(photo.AssetId))];
        }
        else
        {
            open = context.Present;
        }

        var command = new LightroomOpenCommand(
            LightroomShooting.From(context.Shooting), open, current, Show: false, context.OpenIds);
        // open.Count is passed alongside the command, so for Unsorted it is the filtered count.
        var sending = LightroomOpen.SendAsync(_bridge, command, open.Count, cancellationToken);

        // While the send is still pending, progress is re-reported at 0 every interval so callers
        // see the work is alive; cancellation is checked between waits.
        while (await Task.WhenAny(sending, Task.Delay(_progressInterval, cancellationToken)) != sending)
        {
            // Task.Delay ends early on cancellation, but its result is not awaited here, so the
            // token has to be checked explicitly.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new HostWorkProgress(0, context.OpenIds.Count));
        }

        var result = await sending;
        if (result.TimedOut)
        {
            LogOpenTimedOut(_logger, context.Shooting.Id);
            return false;
        }

        // No answer counts the same as an answer with an error.
        if (result.Answer is not { Error: null } answer)
        {
            LogOpenFailed(_logger, context.Shooting.Id, result.Answer?.Error);
            return false;
        }

        return true;
    }

    /// <summary>
    /// What one load of a shooting found: its pictures as Lightroom is told about them, the ids
    /// still open, how many looks are owed, and the catalog they belong in.
    /// </summary>
    private readonly record struct RenderContext(
        Shooting Shooting,
        IReadOnlyList<LightroomOpenPhoto> Present,
        IReadOnlyList<Guid> OpenIds,
        int Owed,
        string? Catalog);

    /// <summary>
    /// A picture that has no look yet.
    /// </summary>
    internal static bool MissesLook(Asset photo) =>
        AssetKind.Of(photo) == AssetMediaType.Photo && photo.LookContentHash == null;

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Lightroom could not render looks for shooting {ShootingId}: {Error}")]
    private static partial void LogOpenFailed(ILogger logger, Guid shootingId, string? error);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Lightroom did not answer the looks render for shooting {ShootingId} in time.")]
    private static partial void LogOpenTimedOut(ILogger logger, Guid shootingId);
}

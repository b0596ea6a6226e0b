/*
 * Keeps this session's editing locks alive by having the shooting repository renew them for the
 * session id and host id once every renew interval. Start launches one background loop on a
 * PeriodicTimer. DisposeAsync cancels that loop and waits for it to end before disposing the token
 * source. A failed renewal is logged and retried on the next tick, while cancellation ends the
 * loop without an error.
 */
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Editing;
using ZalviRel.Interfaces.Repositories;
using Microsoft.Extensions.Logging;

namespace ZalviRel.UI.Services.Editing;

/// <summary>
/// Renews this session's editing locks on a fixed interval, so an open
/// editor's locks do not expire between saves.
/// </summary>
public sealed partial class EditingLockHeartbeat : IAsyncDisposable
{
    private readonly IShootingRepository _shootings;
    private readonly EditingSessionProvider _session;
    private readonly ILogger<EditingLockHeartbeat> _logger;
    private CancellationTokenSource? _stop;
    private Task? _loop;

    public EditingLockHeartbeat(
        IShootingRepository shootings,
        EditingSessionProvider session,
        ILogger<EditingLockHeartbeat> logger)
    {
        _shootings = shootings;
        _session = session;
        _logger = logger;
    }

    public void Start()
    {
        // A second call does nothing, even after disposal, because _loop is never cleared.
        if (_loop is not null)
        {
            return;
        }

        _stop = new CancellationTokenSource();
        _loop = RunAsync(_stop.Token);
    }

    internal Task BeatAsync(CancellationToken cancellationToken) =>
        _shootings.RenewEditingLocksAsync(_session.SessionId, HostIdentity.Id, cancellationToken);

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // The first renewal happens one full interval after Start, not immediately.
        using var timer = new PeriodicTimer(EditingLockDefaults.RenewInterval);
        try
        {
            // Cancellation makes WaitForNextTickAsync throw OperationCanceledException, which ends
            // the loop through the outer catch.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                try
                {
                    await BeatAsync(cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // One failed renewal is not a failed session — the next tick
                    // tries again.
                    LogBeatFailed(_logger, ex);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_stop is null)
        {
            return;
        }

        // The loop must finish before the token source is disposed. Awaiting it does not throw,
        // because the loop swallows its own cancellation.
        await _stop.CancelAsync();
        await _loop!;
        _stop.Dispose();
    }

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Could not renew this session's editing locks.")]
    private static partial void LogBeatFailed(ILogger logger, Exception exception);
}

/*
 * Keeps a server-sent-event stream to the server open in a background loop and reconnects after a
 * fixed pause when the stream ends, fails or falls idle. Each new connection first queues every
 * catalog area, which forces a full refresh. Area events collect in a shared set under a lock and
 * reach the notifier once per debounce window. Collection-republished events go to the notifier at
 * once. Start must be called to begin listening, and DisposeAsync cancels the shared shutdown
 * token, which stops the read, the reconnect wait and any pending flush.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.ServerSentEvents;

using ZalviRel.CatalogClient.Http;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Enums;
using ZalviRel.Interfaces.Repositories;

using Microsoft.Extensions.Logging;

namespace ZalviRel.CatalogClient.Services;

/// <summary>
/// Subscribes to the server's catalog-change stream and re-raises each event locally, debounced.
/// </summary>
public sealed partial class CatalogEventReceiver : IAsyncDisposable
{
    /// <summary>
    /// If the stream delivers no item for this long, the read is cancelled and the loop reconnects.
    /// </summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan DebounceWindow = TimeSpan.FromMilliseconds(200);
    private const string EventsPath = "events";
    private const string HeartbeatEventType = "ping";

    private readonly CatalogHttpClient _http;
    private readonly ICatalogNotifier _notifier;
    private readonly ILogger<CatalogEventReceiver> _logger;

    /// <summary>
    /// Holds the areas waiting for the next flush; as a set, repeats within one window collapse
    /// into one notification.
    /// </summary>
    private readonly HashSet<CatalogArea> _pending = [];
    private readonly Lock _gate = new();
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// This is true from the first queued area until its flush takes the batch, and it is read and
    /// written only under _gate.
    /// </summary>
    private bool _flushScheduled;
    private Task? _loop;

    public CatalogEventReceiver(CatalogHttpClient http, ICatalogNotifier notifier, ILogger<CatalogEventReceiver> logger)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(logger);
        _http = http;
        _notifier = notifier;
        _logger = logger;
    }

    /// <summary>Starts listening. Calling it again once started has no effect.</summary>
    public void Start()
    {
        // The loop runs on the thread pool, and the task is kept so DisposeAsync can wait for it.
        if (_loop is null) _loop = Task.Run(ListenLoopAsync);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first ends the read, the reconnect delay and any debounce wait, so the loop
        // can unwind.
        await _shutdown.CancelAsync();

        // Best effort: a loop that does not unwind within a few seconds is left behind rather than awaited.
        if (_loop is not null)
        {
            try { await _loop.WaitAsync(TimeSpan.FromSeconds(5)); } catch (Exception ex) when (ex is OperationCanceledException or TimeoutException) { }
        }

        _shutdown.Dispose();
    }

    private async Task ListenLoopAsync()
    {
        while (!_shutdown.IsCancellationRequested)
        {
            var lifetime = Stopwatch.StartNew();
            try
            {
                // This returns normally only when the server closes the stream cleanly.
                await ListenAsync(_shutdown.Token);
                LogStreamClosed(lifetime.Elapsed, ReconnectDelay);
            }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // This is also reached when the idle timeout cancels the read, because the
                // shutdown token is not set then.
                LogStreamLost(ReconnectDelay, ex);
            }

            // The same pause follows a clean close or a failure, and a cancellation here can only
            // mean shutdown.
            try { await Task.Delay(ReconnectDelay, _shutdown.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        // The response and stream are disposed when this method exits, so each reconnect opens a
        // fresh connection.
        using var response = await _http.StreamAsync(EventsPath, cancellationToken);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        LogListening();

        // Whatever changed while we were away won't reach us now; refresh everything once.
        foreach (var area in Enum.GetValues<CatalogArea>()) QueueArea(area);

        // Linked so the idle cancel can tear the read down, and the read doesn't swallow it as shutdown.
        using var read = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Each item pushes the deadline out again, so a server that pings every 30 seconds keeps
        // the stream open indefinitely.
        read.CancelAfter(IdleTimeout);
        var events = SseParser.Create(stream).EnumerateAsync(read.Token);

        await foreach (SseItem<string> item in events)
        {
            // Any item, heartbeats included, proves the link is alive.
            read.CancelAfter(IdleTimeout);
            if (item.EventType == HeartbeatEventType) continue;
            // Data that does not parse is dropped without logging.
            if (CatalogEvent.TryParse(item.Data, out CatalogEvent received)) Raise(received);
        }
        // The server closed the stream cleanly. Reconnect shortly.
    }

    private void Raise(CatalogEvent received)
    {
        try
        {
            // Kinds other than these two are ignored.
            switch (received.Kind)
            {
                case CatalogEventKind.Area:
                    QueueArea(received.Area);
                    break;
                case CatalogEventKind.CollectionRepublished:
                    _notifier.NotifyCollectionRepublished(received.Id);
                    break;
            }
        }
        catch (Exception ex)
        {
            // A throwing subscriber is logged here so that it cannot end the stream and force a
            // reconnect.
            LogSubscriberThrew(ex);
        }
    }

    private void QueueArea(CatalogArea area)
    {
        bool startFlush;
        lock (_gate)
        {
            _pending.Add(area);
            // Only the first area in a window starts a flush; three areas queued within 200 ms
            // share one flush task.
            startFlush = !_flushScheduled;
            _flushScheduled = true;
        }

        // The task is fire-and-forget, so it handles its own cancellation and subscriber errors.
        if (startFlush) _ = FlushAfterDelayAsync();
    }

    private async Task FlushAfterDelayAsync()
    {
        try
        {
            await Task.Delay(DebounceWindow, _shutdown.Token);
        }
        catch (OperationCanceledException)
        {
            // On shutdown the pending areas are dropped without notifying anyone.
            return;
        }

        CatalogArea[] batch;
        lock (_gate)
        {
            // Copying, clearing and resetting the flag under one lock means any area queued after
            // this starts a new window.
            batch = [.. _pending];
            _pending.Clear();
            _flushScheduled = false;
        }

        foreach (var area in batch)
        {
            // Notify runs outside the lock so a slow subscriber does not block QueueArea, and each
            // area is isolated from the others' failures.
            try { _notifier.Notify(area); }
            catch (Exception ex) { LogSubscriberThrew(ex); }
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Listening for catalog events on the server.")]
    private partial void LogListening();

    [LoggerMessage(Level = LogLevel.Warning, Message = "The catalog event stream ended; reconnecting in {Delay}.")]
    private partial void LogStreamLost(TimeSpan delay, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "The catalog event stream closed after {Lifetime}; reconnecting in {Delay}.")]
    private partial void LogStreamClosed(TimeSpan lifetime, TimeSpan delay);

    [LoggerMessage(Level = LogLevel.Warning, Message = "A catalog event subscriber threw.")]
    private partial void LogSubscriberThrew(Exception exception);
}

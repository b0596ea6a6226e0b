/*
 * Announces render orders that finished on this host and have not yet been reported. Each one goes
 * to the notification sink and is then marked notified. A pass runs once at start, every five
 * minutes on a PeriodicTimer driven by the injected TimeProvider, and whenever the catalog
 * notifier reports a change to render orders. The semaphore lets only one pass run at a time, so
 * an event-triggered pass waits instead of reading the same unnotified orders as a running timed
 * pass. Each pass gets its repository from a fresh DI scope, and its failures are logged at debug
 * level.
 */
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Renders;
using ZalviRel.Interfaces.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.UI.Services.Hosting;

/// <summary>
/// Announces render orders that finished off-screen through
/// <see cref="ISystemNotificationSink" />.
/// Orders are marked notified as they are read, so none repeats.
/// </summary>
public sealed partial class RenderOrderNotifier : IDisposable
{
    /// <summary>
    /// How often finished orders are looked up.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    private readonly IServiceScopeFactory _scopes;
    private readonly ICatalogNotifier _notifier;
    private readonly ISystemNotificationSink _sink;
    private readonly TimeProvider _time;
    private readonly ILogger<RenderOrderNotifier> _logger;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    public RenderOrderNotifier(
        IServiceScopeFactory scopes,
        ICatalogNotifier notifier,
        ISystemNotificationSink sink,
        TimeProvider time,
        ILogger<RenderOrderNotifier> logger)
    {
        _scopes = scopes;
        _notifier = notifier;
        _sink = sink;
        _time = time;
        _logger = logger;
    }

    public void Start()
    {
        _notifier.Changed += OnCatalogChanged;
        // The task is not kept. Its first pass runs synchronously until its first real await.
        _ = RunAsync(_stop.Token);
    }

    internal async Task PassAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            using var scope = _scopes.CreateScope();
            var orders = scope.ServiceProvider.GetRequiredService<IRenderOrderRepository>();

            // Only orders for this host are read.
            foreach (var order in await orders.GetUnnotifiedAsync(
                HostIdentity.Id, cancellationToken))
            {
                // A failed order reports its error code, or "render.failed" when it has none. Any
                // other status passes null as the error. The title joins the shooting title and
                // the timeline name, for example "Wedding · Final cut".
                _sink.JobEnded(
                    BackgroundJobKind.ResolveRender,
                    $"{order.ShootingTitle} · {order.TimelineName}",
                    order.Status == RenderOrderStatus.Failed
                        ? order.ErrorCode ?? "render.failed"
                        : null);
                // The sink is called before the order is marked. If marking throws, the pass stops
                // and that order is read again on a later pass.
                await orders.MarkNotifiedAsync(order.Id, cancellationToken);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private void OnCatalogChanged(CatalogArea area)
    {
        if (area == CatalogArea.RenderOrders)
        {
            _ = PassQuietlyAsync(_stop.Token);
        }
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        await PassQuietlyAsync(cancellationToken);

        using var timer = new PeriodicTimer(Interval, _time);
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            await PassQuietlyAsync(cancellationToken);
        }
    }

    private async Task PassQuietlyAsync(CancellationToken cancellationToken)
    {
        try
        {
            await PassAsync(cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            LogPassFailed(_logger, ex);
        }
    }

    public void Dispose()
    {
        _notifier.Changed -= OnCatalogChanged;
        _stop.Cancel();
        _stop.Dispose();
        _gate.Dispose();
    }

    [LoggerMessage(
        Level = LogLevel.Debug,
        Message = "Finished render orders could not be announced.")]
    private static partial void LogPassFailed(ILogger logger, Exception exception);
}

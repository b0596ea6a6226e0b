using System.Collections.Concurrent;
using System.Threading.Channels;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Enums;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace ZalviRel.UI.Services.Hosting;

/// <summary>
/// Announces finished long-running work as system notifications: per finished
/// job, filtered by the notification setting, and only while the window is not
/// in the foreground. Jobs that end close together share one notification,
/// their lines joined.
/// </summary>
public sealed partial class SystemNotifications : ISystemNotificationSink, IDisposable
{
    /// <summary>
    /// The title the notifications carry — the product name, never translated.
    /// </summary>
    internal const string NotificationTitle = "ingest.studio";

    /// <summary>
    /// Shortest gap between two notifications. After each, the queue waits for
    /// this long before the next is decided — whatever arrived in between is
    /// sent together.
    /// </summary>
    internal static readonly TimeSpan MinimumGap = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Finished jobs, awaiting the worker. The notifier is captured with the
    /// record at submission time, so later changes cannot redirect a
    /// notification.
    /// </summary>
    internal readonly record struct Ended(
        BackgroundJobKind Kind,
        string Title,
        string? ErrorCode,
        ISystemNotifier Notifier);

    /// <summary>
    /// One reader, the worker, drains the queue; unbounded so JobEnded never blocks job code.
    /// </summary>
    private readonly Channel<Ended> _ended = Channel.CreateUnbounded<Ended>(
        new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Keyed by kind and title: the last failure code per job, removed on success.
    /// </summary>
    private readonly ConcurrentDictionary<(BackgroundJobKind Kind, string Title), string?> _lastErrors = new();
    private readonly IServiceProvider _services;
    private readonly IStringLocalizer<Strings> _strings;
    private readonly ILogger<SystemNotifications> _logger;
    private readonly TimeProvider _clock;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly Task _worker;

    public SystemNotifications(
        IServiceProvider services,
        IStringLocalizer<Strings> strings,
        ILogger<SystemNotifications> logger,
        TimeProvider? clock = null)
    {
        _services = services;
        _strings = strings;
        _logger = logger;
        _clock = clock ?? TimeProvider.System;
        _worker = Task.Run(ProcessAsync);
    }

    /// <summary>
    /// Safe from any job code: it skips repeated failures, asks whether the
    /// window is ready for a notification and queues. The setting lookup and
    /// the send run on the worker.
    /// </summary>
    public void JobEnded(BackgroundJobKind kind, string title, string? errorCode)
    {
        if (IsRepeat(kind, title, errorCode))
        {
            return;
        }

        var notifier = ReadyNotifier();
        if (notifier is not null)
        {
            // TryWrite on an unbounded channel only fails after Dispose has completed the writer;
            // such endings are dropped.
            _ended.Writer.TryWrite(new Ended(kind, title, errorCode, notifier));
        }
    }

    /// <summary>
    /// True when the same job title has now ended with the same error again.
    /// A different error or any success makes the failure announceable again.
    /// </summary>
    internal bool IsRepeat(BackgroundJobKind kind, string title, string? errorCode)
    {
        var key = (kind, title);
        if (errorCode is null)
        {
            // A success clears the remembered failure, so the next failure with any code is
            // announced.
            _lastErrors.TryRemove(key, out _);
            return false;
        }

        var previous = _lastErrors.GetValueOrDefault(key);
        _lastErrors[key] = errorCode;
        // Example: codes "x", "x", "y" announce the first and third only; the record is updated
        // even when the window later turns out to be in the foreground.
        return previous == errorCode;
    }

    /// <summary>
    /// The window's notifier, checked per job ending: null when notifications
    /// are unsupported or the window is in the foreground. A notifier that
    /// cannot be asked is treated as shown, so nothing is announced.
    /// </summary>
    internal ISystemNotifier? ReadyNotifier()
    {
        try
        {
            var notifier = _services.GetService<ISystemNotifier>();
            // Checked at submission, not at send, so the foreground state is the one at the moment
            // the job ended.
            return notifier is { IsSupported: true, IsInForeground: false } ? notifier : null;
        }
        catch (Exception ex)
        {
            LogNotificationFailed(ex);
            return null;
        }
    }

    private async Task ProcessAsync()
    {
        var shutdown = _shutdown.Token;
        try
        {
            while (await _ended.Reader.WaitToReadAsync(shutdown))
            {
                ISystemNotifier? notifier = null;
                var lines = new List<string>();
                // Drains everything queued now; these are the endings that gathered during the
                // previous gap and are joined into one notification.
                while (_ended.Reader.TryRead(out var ended))
                {
                    try
                    {
                        if (await AcceptAsync(ended, shutdown) is { } accepted)
                        {
                            // The notifier of the last accepted ending is used for the whole
                            // batch.
                            notifier = accepted.Notifier;
                            lines.Add(accepted.Line);
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException || !shutdown.IsCancellationRequested)
                    {
                        LogNotificationFailed(ex);
                    }
                }

                // Nothing accepted (all rejected or without a line) means nothing is sent and no
                // gap is waited.
                if (notifier is null)
                {
                    continue;
                }

                // Starts counting before the window is touched, so the gap is
                // measured from the send itself.
                var gap = Task.Delay(MinimumGap, _clock, shutdown);
                try
                {
                    notifier.Send(NotificationTitle, string.Join(" · ", lines));
                }
                catch (Exception ex)
                {
                    LogNotificationFailed(ex);
                }

                // Endings arriving during this wait stay queued and are batched on the next round.
                await gap;
            }
        }
        catch (OperationCanceledException)
        {
            // Disposed while idle — the queue dies with the application.
        }
    }

    /// <summary>
    /// The per-job rules: the job must have a line to show, and the host's
    /// notification setting, read once per job, must allow it.
    /// </summary>
    internal async Task<Accepted?> AcceptAsync(Ended ended, CancellationToken cancellationToken)
    {
        var line = LineOf(ended);
        if (line is null)
        {
            return null;
        }

        // A new scope per job, since the settings repository is resolved as a scoped service while
        // this class is long-lived.
        using var scope = _services.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<ISettingsRepository>();

        return SystemNotificationDefaults.IsEnabled(
            await settings.GetValueAsync("SystemNotificationsEnabled", cancellationToken))
            ? new Accepted(ended.Notifier, line)
            : null;
    }

    private string? LineOf(Ended ended)
    {
        // A blank title falls back to the localized job kind name.
        var title = string.IsNullOrWhiteSpace(ended.Title)
            ? BackgroundJobLabels.Kind(_strings, ended.Kind)
            : ended.Title;

        return ended.ErrorCode switch
        {
            not null => _strings["SystemNotification_FailedFormat", title,
                BackgroundJobLabels.Error(_strings, ended.ErrorCode)].Value,
            _ => ended.Kind switch
            {
                BackgroundJobKind.Backup => _strings["SystemNotification_BackedUpFormat", title].Value,
                BackgroundJobKind.Import => _strings["SystemNotification_ImportedFormat", title].Value,
                BackgroundJobKind.ResolveRender => _strings["SystemNotification_RenderedFormat", title].Value,
                _ => null,
            },
        };
    }

    /// <summary>What survived the setting and the foreground check: one notification's worth.</summary>
    internal sealed record Accepted(ISystemNotifier Notifier, string Line);

    public void Dispose()
    {
        // Completing the writer first stops new endings; cancellation then breaks any wait,
        // including the gap delay.
        _ended.Writer.TryComplete();
        _shutdown.Cancel();
        try
        {
            // Waits at most five seconds; a worker still running after that is abandoned before
            // the token source is disposed.
            _worker.Wait(TimeSpan.FromSeconds(5));
        }
        catch (Exception ex) when (ex is AggregateException or OperationCanceledException)
        {
        }

        _shutdown.Dispose();
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "A system notification could not be sent.")]
    private partial void LogNotificationFailed(Exception exception);
}

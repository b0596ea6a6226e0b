using Microsoft.Extensions.Logging;
using Photino.NET;
using System.Diagnostics;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;
using ZalviRel.Core.Work;
using ZalviRel.Interfaces.Work;
using ZalviRel.UI.Services.Updates;


namespace ZalviRel.Desktop.Platform;

/// <summary>
/// Checks the Velopack feed for a newer release, downloads it on request, and
/// applies it when the app exits, restarting afterwards when a restart was asked for.
/// </summary>
public sealed partial class VelopackUpdateService : IAppUpdateService
{
    private readonly string _feedUrl;
    private readonly ILogger<VelopackUpdateService> _logger;
    private readonly UpdateManager _manager;
    private UpdateInfo? _update;
    private bool _restartAfterExit;

    public VelopackUpdateService(string feedUrl, ILogger<VelopackUpdateService> logger)
    {
        _feedUrl = feedUrl;
        _logger = logger;
        _manager = new UpdateManager(feedUrl);
    }

    /// <summary>
    /// The window Photino owns. Set once it exists, after the object graph is composed.
    /// </summary>
    public PhotinoWindow? Window { get; set; }

    public event EventHandler? StatusChanged;

    /// <summary>
    /// What this machine is doing in the background — the updater waits on
    /// it before it will restart; while work is in progress it postpones closing
    /// until the jobs have finished. Set once the object graph is composed.
    /// </summary>
    public IBackgroundActivity? Activity { get; set; }

    /// <summary>Ends the application on a path that runs the exiting sequence.</summary>
    /// <remarks>
    /// Set once the host exists: ending Photino's own process surrenders whatever
    /// the host owns — its connections, Serilog, the server's
    /// port — mid-flight, so the update takes effect but what the exit sequence was
    /// closing behind it is orphaned for the next launch to find and repair.
    /// </remarks>
    public Action? Exit { get; set; }

    public bool IsSupported => _manager.IsInstalled;

    public AppUpdateStatus Status { get; private set; } = AppUpdateStatus.Idle;

    public string? AvailableVersion =>
        _update?.TargetFullRelease?.Version?.ToString();

    public string? CurrentVersion =>
        _manager.CurrentVersion?.ToString();

    public async Task<AppUpdateCheckResult> CheckAsync()
    {
        // An update that is already being applied or staged is still the answer.
        if (Status is AppUpdateStatus.Applying or AppUpdateStatus.Ready)
            return AppUpdateCheckResult.Found;

        if (!_manager.IsInstalled)
        {
            // `dotnet run` and an unpackaged build: there is no install to update.
            LogCheckSkipped();
            // Reported as Failed rather than Idle, so an unpackaged build never claims to be up to
            // date.
            return AppUpdateCheckResult.Failed;
        }

        var started = Stopwatch.GetTimestamp();
        try
        {
            _update = await _manager.CheckForUpdatesAsync();
        }
        catch (Exception exception)
        {
            // Offline, DNS refused, a request the feed turned down — none of
            // these is worth surfacing above a calm line. They are worth finding in
            // the log when someone asks why a machine is still on last week's build.
            LogCheckFailed(_feedUrl, Stopwatch.GetElapsedTime(started), exception);
            return AppUpdateCheckResult.Failed;
        }
        var elapsed = Stopwatch.GetElapsedTime(started);

        if (_update is not null)
        {
            LogUpdateFound(AvailableVersion!, elapsed, CurrentVersion!);
            SetStatus(AppUpdateStatus.Available);
            return AppUpdateCheckResult.Found;
        }

        LogUpToDate(CurrentVersion!, elapsed);
        SetStatus(AppUpdateStatus.Idle);
        return AppUpdateCheckResult.Idle;
    }
    public async Task DownloadAsync()
    {
        // Download runs only from Available with a found update; a repeat call while applying or
        // ready does nothing.
        if (Status is not AppUpdateStatus.Available || _update is null)
            return;

        SetStatus(AppUpdateStatus.Applying);
        try
        {
            // No progress callback: the panel only needs an honest "applying"
            // until it is ready.
            await _manager.DownloadUpdatesAsync(_update);
            SetStatus(AppUpdateStatus.Ready);
        }
        catch (Exception exception)
        {
            LogDownloadFailed(exception);
            // A failed download falls back to Available so the user can try again with the same
            // update.
            SetStatus(AppUpdateStatus.Available);
        }
    }

    public void RestartAndApply()
    {
        if (Status is not AppUpdateStatus.Ready and not AppUpdateStatus.Deferred)
            return;

        _restartAfterExit = true;
        // Restart is remembered before any deferral, so even if the app closes some other way
        // while jobs are running, ApplyOnExit still restarts after applying.
        if (Activity?.Jobs.Any(job => job.IsWorkInProgress) == true)
        {
            // A second request while already deferred must not subscribe again, or each Changed
            // event would call RestartAndApply once per extra subscription.
            if (Status is not AppUpdateStatus.Deferred)
            {
                LogRestartDeferred();
                Activity.Changed += OnActivityChanged;
                SetStatus(AppUpdateStatus.Deferred);
            }
            return;
        }
        // Unsubscribing here stops a later Changed event from re-entering after the exit has been
        // started; the handler removal is harmless when it was never added.
        Activity?.Changed -= OnActivityChanged;

        // Exit is preferred over closing the window, so the host's exit sequence runs rather than
        // Photino ending the process under it.
        if (Exit is { } exit)
            exit();
        else
            Window?.Invoke(() => Window.Close());
    }
    
    /// <summary>
    /// Each activity change re-runs the whole check, so the restart happens on the first change
    /// that leaves no job in progress.
    /// </summary>
    private void OnActivityChanged() => RestartAndApply();

    public void ApplyOnExit()
    {
        // Deferred counts as staged: the download finished before the restart was held back, so
        // the update is still there to apply.
        if (Status is not AppUpdateStatus.Ready and not AppUpdateStatus.Deferred || _update is null)
            return;

        // Applying waits for this process to exit; restart follows only when RestartAndApply asked
        // for it, otherwise the update installs silently on a normal close.
        _manager.WaitExitThenApplyUpdates(_update.TargetFullRelease, silent: true,
            restart: _restartAfterExit);
    }

    private void SetStatus(AppUpdateStatus status)
    {
        Status = status;
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Update check skipped: this build was not installed through Velopack.")]
    private partial void LogCheckSkipped();

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Update check against {Feed} failed after {Elapsed}.")]
    private partial void LogCheckFailed(string feed, TimeSpan elapsed, Exception exception);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Update check found {Available} after {Elapsed} (running {Current}).")]
    private partial void LogUpdateFound(string available, TimeSpan elapsed, string current);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Update check found nothing newer than {Current} after {Elapsed}.")]
    private partial void LogUpToDate(string current, TimeSpan elapsed);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Update download failed.")]
    private partial void LogDownloadFailed(Exception exception);
    
    [LoggerMessage(Level = LogLevel.Information,
        Message = "Restart held back until this machine has finished what it started.")]
    private partial void LogRestartDeferred();
}

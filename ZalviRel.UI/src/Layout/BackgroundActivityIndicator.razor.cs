using JetBrains.Annotations;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Storage.Transfer;
using ZalviRel.Core.Work;
using ZalviRel.Interfaces.Storage.Backup;
using ZalviRel.Interfaces.Work;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Jobs;

namespace ZalviRel.UI.Layout;

/// <summary>
/// Sits in the sidebar footer and lets the operator follow the work the application does in the
/// background. A job with a known total is drawn as a progress bar with its processed and total
/// counts and the current item named underneath; a data transfer also shows the bytes moved, its
/// rate and an estimate of the time left. A failed job shows its error and can be dismissed.
///
/// The operator can also pause and resume the backup queue from the panel. While the queue is
/// paused and nothing else runs, the button shows a pause icon and the paused hint as its title.
/// </summary>
[PublicAPI]
public class BackgroundActivityIndicator : ComponentBase, IDisposable {
    // Renders are rate-limited, but a throttled report must still be rendered:
    // the first report inside the quiet window arms a timer that renders once
    // more at the window's end, so the count and the rate keep up with the job.
    private const int RenderIntervalMs = 200;

    // An estimate beyond this many seconds is not shown: a dead drive makes the
    // rate fall toward zero, and an estimate of days says nothing the operator
    // can act on.
    private const double MaxEtaSeconds = 345_600d;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = null!;

    [Inject]
    private IBackupQueue Backups { get; set; } = null!;

    [Inject]
    private IBackgroundActivity Activity { get; set; } = null!;

    private bool _open;
    private long _lastRender;
    private int _lastCount;
    private int _trailingRenderDue;

    /// <summary>
    /// The busy state last pushed to the page script. It is pushed through interop only when it
    /// changes, and once on the first render.
    /// </summary>
    private bool _pushedBusy;

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        var jobs = Activity.Jobs;
        var paused = Backups.IsPaused;
        // With no jobs and the queue running, nothing at all is rendered, so the footer leaves no
        // empty button behind.
        if (jobs.Count == 0 && !paused) {
            return;
        }

        // The pause icon and the paused hint apply only when the queue is paused and no job runs;
        // any job brings back the activity icon and tooltip.
        var pausedOnly = paused && jobs.Count == 0;
        var label = pausedOnly ? L["Activity_BackupPausedHint"].Value : L["Activity_Tooltip"].Value;
        var failed = jobs.Any(job => job.Error is not null);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "activity");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        // A failed job marks the button even while the panel is closed, so an error is not missed.
        builder.AddAttribute(4, "class", "activity-button " + (failed ? "activity-button-failed" : null));
        builder.AddAttribute(5, "title", label);
        builder.AddAttribute(6, "aria-expanded", _open);
        // The panel's open state lives only in this component and is lost when it is disposed.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _open = !_open; }));
        builder.OpenComponent<LucideIcon>(8);
        builder.AddComponentParameter(9, "Name", pausedOnly ? "pause" : "arrow-down-up");
        builder.AddComponentParameter(10, "Size", 18);
        builder.AddComponentParameter(11, "AriaLabel", label);
        builder.CloseComponent();
        if (jobs.Count > 0) {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "activity-count");
            builder.AddContent(14, jobs.Count);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_open) {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "activity-panel");

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "activity-panel-head");
            builder.AddContent(19, L["Activity_Title"].Value);
            builder.CloseElement();

            // The pause control appears while paused, so the queue can be resumed, or while a
            // backup job is running without error; a failed backup alone does not show it.
            if (paused || jobs.Any(entry => entry.Kind == BackgroundJobKind.Backup && entry.Error is null)) {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "activity-backup");
                if (paused) {
                    builder.OpenElement(22, "span");
                    builder.AddContent(23, L["Activity_BackupPausedHint"].Value);
                    builder.CloseElement();
                }
                builder.OpenElement(24, "button");
                builder.AddAttribute(25, "type", "button");
                builder.AddAttribute(26, "class", "activity-pause");
                builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePause));
                builder.AddContent(28, paused ? L["Activity_BackupResume"].Value : L["Activity_BackupPause"].Value);
                builder.CloseElement();
                builder.CloseElement();
            }

            foreach (var job in jobs) {
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "activity-job");

                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "activity-job-head");
                builder.OpenElement(33, "span");
                builder.AddAttribute(34, "class", "activity-job-kind");
                builder.AddContent(35, KindLabel(job.Kind));
                builder.CloseElement();
                // An empty title is skipped so the head row holds only the kind label.
                if (job.Title.Length > 0) {
                    builder.OpenElement(36, "span");
                    builder.AddAttribute(37, "class", "activity-job-title");
                    builder.AddAttribute(38, "title", job.Title);
                    builder.AddContent(39, job.Title);
                    builder.CloseElement();
                }
                builder.CloseElement();

                // An error takes precedence over progress: a failed job shows no bar, only its
                // error and a dismiss button.
                if (job.Error is { } error) {
                    builder.OpenElement(40, "div");
                    builder.AddAttribute(41, "class", "activity-job-error");
                    builder.AddContent(42, ErrorLabel(error));
                    builder.CloseElement();
                    builder.OpenElement(43, "button");
                    builder.AddAttribute(44, "type", "button");
                    builder.AddAttribute(45, "class", "activity-dismiss");
                    builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Activity.Dismiss(job.Id); }));
                    builder.AddContent(47, L["Activity_Dismiss"].Value);
                    builder.CloseElement();
                } else if (job.Total > 0) {
                    var percent = Percent(job);
                    var progress = L["Activity_ProgressFormat", job.Processed, job.Total].Value;

                    builder.OpenElement(48, "div");
                    builder.AddAttribute(49, "class", "activity-bar");
                    builder.AddAttribute(50, "role", "progressbar");
                    builder.AddAttribute(51, "aria-label", KindLabel(job.Kind));
                    builder.AddAttribute(52, "aria-valuemin", "0");
                    builder.AddAttribute(53, "aria-valuemax", "100");
                    builder.AddAttribute(54, "aria-valuenow", percent);
                    builder.AddAttribute(55, "aria-valuetext", progress);
                    builder.OpenElement(56, "div");
                    builder.AddAttribute(57, "class", "activity-bar-fill");
                    builder.AddAttribute(58, "style", "width: " + percent + "%");
                    builder.AddAttribute(59, "aria-hidden", "true");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(60, "div");
                    builder.AddAttribute(61, "class", "activity-job-meta");
                    builder.OpenElement(62, "span");
                    builder.AddContent(63, progress);
                    builder.CloseElement();
                    if (!string.IsNullOrEmpty(job.Detail)) {
                        builder.OpenElement(64, "span");
                        builder.AddAttribute(65, "class", "activity-job-detail");
                        builder.AddAttribute(66, "title", job.Detail);
                        builder.AddContent(67, job.Detail);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    // The byte line is shown only when the transfer's byte total is known;
                    // otherwise only the estimate can appear.
                    if (job.Bytes is { Total: > 0 } bytes) {
                        builder.OpenElement(68, "div");
                        builder.AddAttribute(69, "class", "activity-job-rate");
                        builder.OpenElement(70, "span");
                        builder.AddContent(71, L["Activity_ProgressFormat", ByteSize.Format(bytes.Processed), ByteSize.Format(bytes.Total)].Value);
                        builder.CloseElement();
                        var rate = RateLabel(job);
                        if (!string.IsNullOrEmpty(rate)) {
                            builder.OpenElement(72, "span");
                            builder.AddContent(73, rate);
                            builder.CloseElement();
                        }
                        var eta = EtaLabel(job);
                        if (!string.IsNullOrEmpty(eta)) {
                            builder.OpenElement(74, "span");
                            builder.AddContent(75, eta);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    } else {
                        var eta = EtaLabel(job);
                        if (!string.IsNullOrEmpty(eta)) {
                            builder.OpenElement(76, "div");
                            builder.AddAttribute(77, "class", "activity-job-rate");
                            builder.OpenElement(78, "span");
                            builder.AddContent(79, eta);
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                    }
                } else {
                    builder.OpenElement(80, "div");
                    builder.AddAttribute(81, "class", "activity-job-meta");
                    builder.AddContent(82, L["Activity_Starting"].Value);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Reads the current state at click time, so two quick clicks pause and resume again.
    /// </summary>
    private void TogglePause() => Backups.SetPaused(!Backups.IsPaused);

    protected override void OnInitialized() => Activity.Changed += OnActivityChanged;

    /// <summary>
    /// The busy flag counts only jobs without an error, so a list holding only failed jobs reports
    /// idle. It is pushed on the first render even when false, so the page script starts from a
    /// known state.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender) {
        var busy = Activity.Jobs.Any(job => job.Error is null);
        if (busy == _pushedBusy && !firstRender) {
            return;
        }

        _pushedBusy = busy;
        await JS.InvokeVoidAsync("zalviRelActivity.setBusy", busy);
    }

    /// <summary>
    /// May be raised off the renderer's thread, so rendering goes through InvokeAsync.
    /// </summary>
    private void OnActivityChanged() {
        var count = Activity.Jobs.Count;
        var now = Environment.TickCount64;

        // Changes to the number of jobs are always rendered. Everything else is
        // rate-limited, but a throttled report must not be lost, so the first
        // throttled report arms a single trailing render at the window's end.
        if (count == _lastCount && now - _lastRender < RenderIntervalMs) {
            // Exchange lets only the first throttled report arm the timer; later ones in the same
            // window ride on it.
            if (Interlocked.Exchange(ref _trailingRenderDue, 1) == 0) {
                _ = RenderAfterIntervalAsync();
            }
            return;
        }

        _lastCount = count;
        _lastRender = now;
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The flag is cleared before rendering, so a report arriving during the render arms a new
    /// timer rather than being dropped. Resetting the last render time restarts the quiet window.
    /// </summary>
    private async Task RenderAfterIntervalAsync() {
        await Task.Delay(RenderIntervalMs);
        Volatile.Write(ref _trailingRenderDue, 0);
        _lastRender = Environment.TickCount64;
        await InvokeAsync(StateHasChanged);
    }

    private string KindLabel(Core.Enums.BackgroundJobKind kind) => BackgroundJobLabels.Kind(L, kind);

    private string ErrorLabel(string code) => BackgroundJobLabels.Error(L, code);

    /// <summary>
    /// Callers guarantee Total above zero. Clamped so a count that overruns its total still draws a
    /// full bar; for example 7 of 9 gives "78".
    /// </summary>
    private static string Percent(BackgroundJob job) => Math.Clamp(job.Processed * 100.0 / job.Total, 0.0, 100.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A transfer's rate names its direction with an arrow, because the two use opposite halves of
    /// the link and an operator comparing the footer with a switch port's lights should not have to
    /// infer which bar the number belongs to. A job without a transfer direction keeps its rate bare.
    /// </summary>
    private string RateLabel(BackgroundJob job) {
        // No rate is shown until the job reports a positive one.
        if (job.BytesPerSecond <= 0) {
            return string.Empty;
        }

        var arrow = job.Bytes?.Direction switch {
            TransferDirection.Up => "\u2191 ",
            TransferDirection.Down => "\u2193 ",
            _ => string.Empty,
        };

        return arrow + L["Activity_RateFormat", ByteSize.Format(job.BytesPerSecond)].Value;
    }

    /// <summary>
    /// The dominant driver of how long the work has left: bytes moved for a transfer (the accurate
    /// measure — a few large files dominate the count), plain items otherwise. Withheld while no rate
    /// is known, and past the point where the number stops being an estimate and becomes noise.
    /// </summary>
    private string EtaLabel(BackgroundJob job) {
        long remainingUnits, unitsPerSecond;
        // A job with byte figures is estimated from its average byte rate even when the item
        // counts are also known.
        if (job.Bytes is { } transfer) {
            remainingUnits = transfer.Total - transfer.Processed;
            unitsPerSecond = job.AverageBytesPerSecond;
        } else {
            remainingUnits = job.Total - job.Processed;
            unitsPerSecond = job.AverageUnitsPerSecond;
        }

        // Nothing is shown while the rate is unknown or when nothing remains, which also rules out
        // dividing by zero.
        if (unitsPerSecond <= 0 || remainingUnits <= 0) {
            return string.Empty;
        }

        var seconds = (double) remainingUnits / unitsPerSecond;
        // For example 10 GB left at 50 KB/s is about 200,000 seconds, still shown; at 20 KB/s it
        // is about 500,000 seconds and withheld.
        if (seconds > MaxEtaSeconds) {
            return string.Empty;
        }

        return L["Activity_EtaFormat", FormatDuration(TimeSpan.FromSeconds(seconds))].Value;
    }

    /// <summary>
    /// Round to a granularity that matches how precise the estimate really is: seconds under a
    /// minute, whole minutes under an hour, hours with minutes rounded down to five under ten hours,
    /// and round hours beyond that.
    /// </summary>
    private static string FormatDuration(TimeSpan span) {
        // Truncation could give "0 s" for a half second, so at least one second is shown.
        if (span.TotalMinutes < 1) {
            return $"{Math.Max(1, (int) span.TotalSeconds)} s";
        }

        if (span.TotalHours < 1) {
            return $"{(int) span.TotalMinutes} min";
        }

        if (span.TotalHours < 10) {
            // For example 2 h 47 min shows as "2 h 45 min", and 9 h 59 min as "9 h 55 min".
            return $"{(int) span.TotalHours} h {span.Minutes / 5 * 5} min";
        }

        // From ten hours up, rounding to the nearest hour gives 10.6 h as "11 h".
        return $"{(int) Math.Round(span.TotalHours)} h";
    }

    /// <summary>
    /// Unsubscribing keeps the activity service from holding this component and rendering it after
    /// disposal.
    /// </summary>
    public void Dispose() => Activity.Changed -= OnActivityChanged;
}

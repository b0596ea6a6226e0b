/*
 * Renders an administration page that reports host statistics, drives the on-device update run,
 * previews and deletes orphaned storage objects, and lists recent audit records.
 * OnInitializedAsync loads the host snapshot, the audit list and the update status; after the
 * first render a PeriodicTimer re-reads the snapshot and update status every five seconds until
 * Dispose cancels the shared token source. Each load only writes private fields, and
 * BuildRenderTree reads them to pick one body card in a fixed priority order, then appends the
 * sweep and audit cards. All markup is built by hand on RenderTreeBuilder from small fragment
 * helpers such as RenderCard, RenderButton and RenderParagraph.
 */
using System.Linq.Expressions;
using BlazorBlueprint.Components;
using ZalviRel.Core.Diagnostics;
using ZalviRel.Core.Diagnostics.Hardware;
using ZalviRel.Core.Models;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Interfaces.Diagnostics;
using ZalviRel.Interfaces.Repositories.Platform;
using ZalviRel.Interfaces.Storage;
using ZalviRel.UI.Components;
using ZalviRel.UI.Localization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZalviRel.UI.Pages.Administration;

/// <summary>
/// Reachable only by callers that satisfy the catalog-administration authorization policy. The
/// component also implements IDisposable so the refresh loop and in-flight service calls stop when
/// it leaves the page.
/// </summary>
[Authorize(Policy = "catalog-administration")]
[Route("/server")]
public class Server : ComponentBase, IDisposable
{
    /// <summary>How often the host statistics card refreshes while the page is open.</summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// One token shared by every service call and by the refresh timer; Dispose cancels it, which
    /// ends the polling loop and aborts whatever load is still awaiting.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();

    /// <summary>
    /// Last host snapshot that loaded; null until the first load succeeds, and reset to null when a
    /// load throws, which selects the unreachable card.
    /// </summary>
    private SystemInfo? _info;
    /// <summary>
    /// Outcome the provider reported for the last load, forced to Unreachable when the call throws;
    /// NotConfigured swaps the body for the settings hint.
    /// </summary>
    private SystemInfoStatus _status;
    /// <summary>
    /// Explanation shown on the unreachable card: the provider's own message, or the exception text
    /// when the call failed.
    /// </summary>
    private string? _message;
    /// <summary>
    /// Starts true so renders before the first load finishes show the loading indicator; it also
    /// disables the header refresh button and changes its label.
    /// </summary>
    private bool _loading = true;

    /// <summary>The current on-device update run, showing its progress in place of the action while one is under way.</summary>
    private ServerUpdateStatus? _updateStatus;

    /// <summary>
    /// Reason a request was refused or failed, shown in red on the update card; cleared at the
    /// start of each new request.
    /// </summary>
    private string? _updateMessage;
    /// <summary>
    /// True only while RequestAsync is awaited, and passed as the disabled flag of the update
    /// button.
    /// </summary>
    private bool _updateRequesting;
    /// <summary>
    /// True while a run is in progress, meaning a non-terminal status was last seen; while set, the
    /// page body shows only the running card in place of the statistics.
    /// </summary>
    private bool _updateRunning;

    /// <summary>Audit records shown for this device, newest first.</summary>
    private IReadOnlyList<AuditEntry> _auditEntries = [];

    /// <summary>
    /// Absent or empty the server module is not installed and its account service has no
    /// journal, so the card stays hidden.
    /// </summary>
    private IAuditRepository? _audit;

    /// <summary>Newest records shown; the journal grows without bound and the grid filters what it shows.</summary>
    private const int AuditLimit = 100;

    /// <summary>How the last sweep went: a count on a preview, the reclaimed objects once deletion has run.</summary>
    private int _sweepFound;
    /// <summary>
    /// Result line of the last successful preview or deletion; it is kept when a later sweep
    /// throws.
    /// </summary>
    private string? _sweepMessage;
    /// <summary>
    /// Exception text from the last failed sweep, cleared as each sweep starts.
    /// </summary>
    private string? _sweepError;
    /// <summary>
    /// Set for the whole sweep call; it disables both sweep buttons and switches the check button's
    /// label.
    /// </summary>
    private bool _sweeping;

    /// <summary>
    /// Source of host statistics; its IsRemote flag turns off loading, polling and the audit card.
    /// </summary>
    [Inject]
    private ISystemInfoProvider Provider { get; set; } = null!;

    /// <summary>
    /// Update daemon client; when IsSupported is false, no status is read and the update card is
    /// not rendered.
    /// </summary>
    [Inject]
    private IServerUpdateService Updates { get; set; } = null!;

    [Inject]
    private DialogService Dialogs { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// Orphan scanner; its IsSupported flag alone decides whether the sweep card appears, remote
    /// profile or not.
    /// </summary>
    [Inject]
    private IOrphanedObjectSweep Sweep { get; set; } = null!;

    /// <summary>
    /// Used to resolve the audit repository optionally: an [Inject] property would throw when the
    /// service is not registered, whereas GetService returns null.
    /// </summary>
    [Inject]
    private IServiceProvider Services { get; set; } = null!;

    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = null!;

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // A remote profile reads a host this process cannot see, so the page says so
        // rather than reporting this container's statistics as if they described it.
        if (Provider.IsRemote)
        {
            // Clearing the flag is enough for the remote card, and it leaves the header refresh
            // button enabled even though nothing is ever loaded.
            _loading = false;
            return;
        }

        // Resolved before LoadAuditAsync, which returns without doing anything while the field is
        // null.
        _audit = Services.GetService<IAuditRepository>();
        // Host statistics, audit records and update status load one after another, so the page's
        // first full render waits for all three.
        await LoadAsync();
        await LoadAuditAsync();
        await LoadUpdateStatusAsync();
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The loop below lives for the whole life of the component, so it must start only once, on
        // the first render; a remote profile has nothing local to poll.
        if (!firstRender || Provider.IsRemote)
        {
            return;
        }

        using PeriodicTimer timer = new(RefreshInterval);
        
        try
        {
            // WaitForNextTickAsync throws OperationCanceledException once Dispose cancels the
            // token, and the empty catch below turns that into a normal exit from the loop.
            while (await timer.WaitForNextTickAsync(_cancellation.Token))
            {
                // Polling refreshes only the statistics and the update status; audit records
                // change only on the initial load or through the refresh button.
                await LoadAsync();

                // The run outlives this page: a visitor who opens it mid-run inherits the
                // in-flight state, and the page catches the daemon's terminal report here.
                if (Updates.IsSupported)
                {
                    await LoadUpdateStatusAsync();
                }

                // Timer ticks are not UI events, so Blazor does not re-render on its own and the
                // new field values would stay invisible without this call.
                StateHasChanged();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Fetches up to AuditLimit recent records into _auditEntries. A failure leaves the previously
    /// shown list in place, and cancellation still propagates to the caller.
    /// </summary>
    private async Task LoadAuditAsync()
    {
        if (_audit is null)
        {
            return;
        }

        try
        {
            _auditEntries = await _audit.GetRecentAsync(AuditLimit, _cancellation.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Copies a provider snapshot into the status, info and message fields. Any failure other than
    /// cancellation is shown as an unreachable host with the exception's message. The finally block
    /// clears the loading flag on both paths.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            SystemInfoSnapshot snapshot = await Provider.GetAsync(_cancellation.Token);
            _status = snapshot.Status;
            _info = snapshot.Info;
            _message = snapshot.Message;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Clearing _info is what steers BuildRenderTree to the unreachable card instead of
            // showing stale numbers as current.
            _status = SystemInfoStatus.Unreachable;
            _info = null;
            _message = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Handler for the header button. Setting _loading first disables the button and relabels it
    /// while the reloads run; the update status is left to the timer.
    /// </summary>
    private async Task RefreshAsync()
    {
        _loading = true;
        await LoadAsync();
        await LoadAuditAsync();
    }

    /// <summary>
    /// Reads the daemon's report into _updateStatus and derives _updateRunning from it, so a page
    /// opened mid-run picks up the in-flight state.
    /// </summary>
    private async Task LoadUpdateStatusAsync()
    {
        if (!Updates.IsSupported)
        {
            return;
        }

        ServerUpdateStatus? status = await Updates.GetStatusAsync(_cancellation.Token);

        // A status that cannot be read — the run file is momentarily replaced or read
        // mid-write — keeps what is shown rather than flashing the phase back to idle
        if (status is not null)
        {
            _updateStatus = status;
            // A terminal phase such as Healthy, RolledBack or Failed ends the running view, and
            // the statistics and update card reappear.
            _updateRunning = !status.IsTerminal;
        }
        else
        {
            // Without a fresh read, the running flag is recomputed from the last status still
            // held; with no status ever seen it stays false.
            _updateRunning = _updateStatus is not null && !_updateStatus.IsTerminal;
        }
    }

    /// <summary>
    /// Asks for confirmation, then submits an update request. RequestAsync returns null when the
    /// request is accepted and a reason when it is refused, and that reason is shown on the card.
    /// </summary>
    private async Task RequestUpdateAsync()
    {
        DialogResult confirmed = await Dialogs.ConfirmAsync(
            L["ServerUpdate_ConfirmTitle"],
            L["ServerUpdate_ConfirmText"],
            new ConfirmDialogOptions
            {
                ConfirmText = L["ServerUpdate_Action"],
                CancelText = L["Action_Cancel"],
            });

        if (!confirmed.Confirmed)
        {
            return;
        }

        // Set only after confirmation, so cancelling the dialog changes no state and leaves any
        // earlier message in place.
        _updateRequesting = true;
        _updateMessage = null;

        try
        {
            _updateMessage = await Updates.RequestAsync(_cancellation.Token);

            // A refused request reports why, and nothing is running for the result to show
            if (_updateMessage is null)
            {
                // A local Requested status switches the page to the running card at once, before
                // the daemon's own report arrives through the next poll.
                _updateStatus = new ServerUpdateStatus(ServerUpdatePhase.Requested);
                _updateRunning = true;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _updateMessage = ex.Message;
        }
        finally
        {
            _updateRequesting = false;
        }
    }

    /// <summary>
    /// Scans for orphaned objects, and deletes them once the operator confirms. A first
    /// click never deletes: it only ever reports what a second click would delete, so
    /// nothing is lost to a mis-read count.
    /// </summary>
    private async Task SweepAsync(bool apply)
    {
        // Only the deleting pass asks for confirmation, and the dialog is marked destructive; the
        // preview call goes straight to the scan.
        if (apply)
        {
            DialogResult confirmed = await Dialogs.ConfirmAsync(
                L["Sweep_ConfirmTitle"],
                L["Sweep_ConfirmText"],
                new ConfirmDialogOptions
                {
                    ConfirmText = L["Sweep_Delete"],
                    CancelText = L["Action_Cancel"],
                    Destructive = true,
                });

            if (!confirmed.Confirmed)
            {
                return;
            }
        }

        _sweeping = true;
        _sweepError = null;

        try
        {
            // The same service call serves both passes, and apply decides whether the orphans it
            // finds are deleted or only counted.
            OrphanedObjectSweepResult result = await Sweep.SweepAsync(apply, _cancellation.Token);

            if (apply)
            {
                // Resetting the count hides the delete button, so another deletion needs a fresh
                // preview first.
                _sweepFound = 0;
                _sweepMessage = L["Sweep_DeletedFormat", result.Deleted, result.Failed];
            }
            else
            {
                // A non-zero count reveals the delete button. For example, 3 orphans out of 250
                // scanned objects pick the found format with 3, 250 and the formatted bytes to be
                // freed; 0 orphans pick the none format with 250 alone.
                _sweepFound = result.Orphans;
                _sweepMessage = result.Orphans == 0
                    ? L["Sweep_NoneFormat", result.ObjectsScanned].Value
                    : L["Sweep_FoundFormat",
                        result.Orphans,
                        result.ObjectsScanned,
                        ByteSize.Format(result.BytesFreed)].Value;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _sweepError = ex.Message;
        }
        finally
        {
            _sweeping = false;
        }
    }

    /// <summary>
    /// A null status or a phase not listed below, Idle included, reads as idle.
    /// </summary>
    private string UpdatePhaseText => _updateStatus?.Phase switch
    {
        ServerUpdatePhase.Requested => L["ServerUpdate_PhaseRequested"],
        ServerUpdatePhase.Pulling => L["ServerUpdate_PhasePulling"],
        ServerUpdatePhase.WaitingForWork => L["ServerUpdate_PhaseWaitingForWork"],
        ServerUpdatePhase.BackingUp => L["ServerUpdate_PhaseBackingUp"],
        ServerUpdatePhase.Starting => L["ServerUpdate_PhaseStarting"],
        ServerUpdatePhase.Healthy => L["ServerUpdate_PhaseHealthy"],
        ServerUpdatePhase.RolledBack => L["ServerUpdate_PhaseRolledBack"],
        ServerUpdatePhase.Failed => L["ServerUpdate_PhaseFailed"],
        _ => L["ServerUpdate_PhaseIdle"],
    };

    /// <summary>
    /// Only the two unsuccessful outcomes get a warning or error style; every other phase, in
    /// progress or healthy, uses the hint style.
    /// </summary>
    private string UpdatePhaseClass => _updateStatus?.Phase switch
    {
        ServerUpdatePhase.RolledBack => "form-warning",
        ServerUpdatePhase.Failed => "form-error",
        _ => "form-hint",
    };

    private void OpenSettings() => Navigation.NavigateTo("settings/device");

    /// <summary>
    /// Rotational is a nullable flag: true reads as HDD, false as SSD, and null, when the host
    /// could not tell, as unknown.
    /// </summary>
    private string DiskKind(DiskInfo disk) => disk.Rotational switch
    {
        true => L["Server_DiskHdd"],
        false => L["Server_DiskSsd"],
        _ => L["Server_DiskKindUnknown"],
    };

    /// <summary>
    /// Whole days and hours from one day up, otherwise whole hours and minutes. For example, 1 day
    /// 3 h 20 min gives days 1 and hours 3; 5 h 42 min has TotalDays below 1 and gives hours 5 and
    /// minutes 42. The int casts truncate rather than round.
    /// </summary>
    private string FormatUptime(TimeSpan uptime) => uptime.TotalDays >= 1
        ? L["Server_UptimeDaysFormat", (int)uptime.TotalDays, uptime.Hours]
        : L["Server_UptimeHoursFormat", (int)uptime.TotalHours, uptime.Minutes];

    /// <summary>
    /// Core limits can be fractional: 1.5 prints as "1.5", 2 as "2", and 0.333 as "0.33".
    /// </summary>
    private string FormatCores(double cores) =>
        L["Server_CoresFormat", cores.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)];

    /// <summary>
    /// Converts the sample time to local time and formats it with the current culture's long time
    /// pattern, without a date.
    /// </summary>
    private static string SampledAtText(SystemInfo info) =>
        info.SampledAt.ToLocalTime().ToString("T", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Load averages, percentages, and core counts share no unit and would each garble
    /// under <see cref="ByteSize"/>, so each gets a culture-aware rounding here.
    /// </summary>
    private static string FormatNumber(double value) =>
        value.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// One decimal at most plus a spaced percent sign: in an English culture 12 becomes "12 %" and
    /// 12.46 becomes "12.5 %". The value is not clamped, so a reading over 100 is printed as
    /// reported.
    /// </summary>
    private static string FormatPercent(double percent) =>
        $"{percent.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture)} %";

    /// <summary>The bar width, always inside its own track whatever the host reports.</summary>
    private static string CssPercent(double percent) =>
        Math.Clamp(percent, 0, 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    /// <inheritdoc />
    public void Dispose()
    {
        // Cancel comes before Dispose because cancelling a disposed token source throws;
        // cancelling first also lets the timer loop and pending loads stop cleanly.
        _cancellation.Cancel();
        _cancellation.Dispose();
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Browser tab title: the server navigation label placed into the shared page title format.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(0, L["PageTitle_Format", L["Nav_Server"].Value].Value)));
        builder.CloseComponent();

        // Every card below, including the sweep and audit sections, sits inside this one page
        // wrapper.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "admin-page");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "page-header");
        builder.OpenElement(6, "h1");
        builder.AddContent(7, L["Nav_Server"].Value);
        builder.CloseElement();
        // Refresh is disabled while any load runs, the initial one included.
        builder.AddContent(8, RenderButton(
            ButtonVariant.Outline,
            EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(RefreshAsync)),
            _loading,
            _loading ? L["Server_Refreshing"] : L["Action_Refresh"]));
        builder.CloseElement();

        // Only the first matching branch renders. The priority is: remote profile, running update,
        // first load still pending, not configured, no snapshot, then the full statistics. A
        // refresh that finds info already loaded keeps showing it rather than the spinner.
        if (Provider.IsRemote)
        {
            builder.AddContent(9, RenderCard(
                "mt-6 max-w-xl",
                null,
                RenderParagraph("form-hint", L["Server_ManagedElsewhere"])));
        }
        else if (_updateRunning)
        {
            // A running update hides the statistics and the update card and shows only its phase,
            // which the timer keeps current.
            builder.AddContent(10, RenderCard(
                "mt-6 max-w-xl",
                L["ServerUpdate_RunningTitle"],
                RenderParagraph("form-hint", UpdatePhaseText)));
        }
        else if (_loading && _info is null)
        {
            builder.OpenComponent<LoadingIndicator>(11);
            builder.CloseComponent();
        }
        else if (_status == SystemInfoStatus.NotConfigured)
        {
            // The opening paragraph is the card content and the settings button goes into the card
            // footer.
            builder.AddContent(12, RenderCard(
                "mt-6 max-w-xl",
                null,
                RenderParagraph("form-hint", L["Server_NotConfiguredHint"]),
                RenderButton(
                    ButtonVariant.Outline,
                    EventCallback.Factory.Create<MouseEventArgs>(this, new Action(OpenSettings)),
                    false,
                    L["Server_OpenSettings"])));
        }
        else if (_info is null)
        {
            builder.AddContent(13, RenderCard(
                "mt-6 max-w-xl",
                L["Server_UnreachableTitle"],
                content =>
                {
                    // The first line gives the concrete reason, falling back to the generic hint
                    // when the snapshot carried no message.
                    content.AddContent(0, RenderParagraph("form-error", _message ?? L["Server_UnreachableHint"].Value));
                    content.AddContent(1, RenderParagraph("form-hint", L["Server_UnreachableHint"]));
                }));
        }
        else
        {
            builder.AddContent(14, RenderSystemInfo(_info));
        }

        // The sweep and audit sections follow whichever body branch was chosen, so they appear
        // even while the host is unreachable or an update runs.
        if (Sweep.IsSupported)
        {
            builder.AddContent(15, RenderSweepCard());
        }

        if (_audit is not null)
        {
            // _audit stays null under a remote profile because initialization returns early, so
            // the audit grid never shows there.
            builder.AddContent(16, RenderAudit());
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the grid of host, CPU, memory, disk and GPU cards from one snapshot, followed by the
    /// sample time and, when the daemon is supported, the update card. Rows whose values the host
    /// did not report are left out rather than shown blank.
    /// </summary>
    private RenderFragment RenderSystemInfo(SystemInfo info) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "server-grid");

        builder.AddContent(2, RenderCard(null, L["Server_HostTitle"], host =>
        {
            // Inside a container the reported name is the container's, so the label changes to
            // avoid presenting it as the host machine's name.
            host.AddContent(0, RenderMetricRow(
                info.Containerized ? L["Server_ContainerNameLabel"] : L["Server_HostNameLabel"],
                info.HostName));
            host.AddContent(1, RenderMetricRow(L["Server_OsLabel"], info.OperatingSystem));
            host.AddContent(2, RenderMetricRow(L["Server_ArchitectureLabel"], info.Architecture));
            host.AddContent(3, RenderMetricRow(L["Server_RuntimeLabel"], info.RuntimeVersion));

            if (info.ApplicationVersion is { } version)
            {
                host.AddContent(4, RenderMetricRow(L["Server_AppVersionLabel"], version));
            }

            if (info.Uptime is { } uptime)
            {
                host.AddContent(5, RenderMetricRow(L["Server_UptimeLabel"], FormatUptime(uptime)));
            }

            if (info.Containerized)
            {
                host.AddContent(6, RenderParagraph("form-hint", L["Server_ContainerHint"]));
            }
        }));

        builder.AddContent(3, RenderCard(null, L["Server_CpuTitle"], cpu =>
        {
            // A missing CPU model reads as unknown instead of an empty row.
            cpu.AddContent(0, RenderMetricRow(L["Server_CpuModelLabel"], info.Cpu.Model ?? L["Server_Unknown"].Value));
            cpu.AddContent(1, RenderMetricRow(L["Server_CpuCoresLabel"], info.Cpu.LogicalCores.ToString()));

            if (info.Cpu.CoreLimit is { } coreLimit)
            {
                cpu.AddContent(2, RenderMetricRow(L["Server_CpuLimitLabel"], FormatCores(coreLimit)));
            }

            if (info.Cpu.LoadAverage1m is { } load)
            {
                cpu.AddContent(3, RenderMetricRow(L["Server_LoadLabel"], FormatNumber(load)));
            }

            // Percent metrics either render as a usage bar or, when missing, as an unavailable
            // hint; one of the two always appears.
            if (info.Cpu.UsagePercent is { } cpuUsage)
            {
                cpu.AddContent(4, RenderUsage(L["Server_UsageLabel"], cpuUsage, null));
            }
            else
            {
                cpu.AddContent(5, RenderParagraph("form-hint", L["Server_UsageUnavailable"]));
            }
        }));

        builder.AddContent(4, RenderCard(null, L["Server_MemoryTitle"], memory =>
        {
            if (info.Memory.TotalBytes is { } total)
            {
                memory.AddContent(0, RenderMetricRow(L["Server_MemoryTotalLabel"], ByteSize.Format(total)));
            }

            if (info.Memory.UsedBytes is { } used)
            {
                memory.AddContent(1, RenderMetricRow(L["Server_MemoryUsedLabel"], ByteSize.Format(used)));
            }

            if (info.Memory.LimitBytes is { } limit)
            {
                memory.AddContent(2, RenderMetricRow(L["Server_MemoryLimitLabel"], ByteSize.Format(limit)));
            }

            if (info.Memory.UsagePercent is { } memoryUsage)
            {
                memory.AddContent(3, RenderUsage(L["Server_UsageLabel"], memoryUsage, null));
            }
            else
            {
                memory.AddContent(4, RenderParagraph("form-hint", L["Server_UsageUnavailable"]));
            }
        }));

        builder.AddContent(5, RenderCard(null, L["Server_DisksTitle"], disks =>
        {
            if (info.Disks.Count == 0)
            {
                disks.AddContent(0, RenderParagraph("form-hint", L["Server_DisksNone"]));
                return;
            }

            // Sequence numbers are fixed per source position, not per disk, so each pass through
            // the loop reuses them and the diff lines items up by their order.
            foreach (DiskInfo disk in info.Disks)
            {
                disks.OpenElement(1, "div");
                disks.AddAttribute(2, "class", "disk-entry");
                disks.AddContent(3, RenderMetricRow(disk.MountPoint, DiskKind(disk)));
                // A disk without a usage percent renders a 0 % reading and an empty bar, while its
                // used, total and free byte figures still show.
                disks.AddContent(4, RenderUsage(
                    L["Server_DiskUsageFormat", ByteSize.Format(disk.UsedBytes), ByteSize.Format(disk.TotalBytes)],
                    disk.UsagePercent.GetValueOrDefault(),
                    L["Server_DiskFreeFormat", ByteSize.Format(disk.FreeBytes)]));
                disks.CloseElement();
            }
        }));

        builder.AddContent(6, RenderCard(null, L["Server_GpuTitle"], gpus =>
        {
            if (info.Gpus.Count == 0)
            {
                gpus.AddContent(0, RenderParagraph("form-hint", L["Server_GpuNone"]));
                return;
            }

            foreach (GpuInfo gpu in info.Gpus)
            {
                // A GPU without a reported memory size shows an empty value next to its name.
                gpus.AddContent(1, RenderMetricRow(
                    gpu.Name,
                    gpu.MemoryBytes is { } gpuMemory ? ByteSize.Format(gpuMemory) : string.Empty));

                if (gpu.UsagePercent is { } gpuUsage)
                {
                    gpus.AddContent(2, RenderUsage(L["Server_UsageLabel"], gpuUsage, null));
                }
            }
        }));

        builder.CloseElement();

        builder.AddContent(7, RenderParagraph("form-hint mt-6", L["Server_SampledAtFormat", SampledAtText(info)]));

        // The update card lives inside the statistics branch, so it is offered only when host
        // information loaded and no run is in progress.
        if (Updates.IsSupported)
        {
            builder.AddContent(8, RenderUpdateCard());
        }
    };

    /// <summary>
    /// Card with the update explanation, the current phase and any refusal message, plus a button
    /// that starts RequestUpdateAsync and is disabled while a request is pending.
    /// </summary>
    private RenderFragment RenderUpdateCard() => RenderCard(
        "mt-6 max-w-xl",
        L["ServerUpdate_Title"],
        content =>
        {
            content.AddContent(0, RenderParagraph("form-hint", L["ServerUpdate_Hint"]));

            // An idle or never-read status shows no phase line, leaving only the hint and the
            // button.
            if (_updateStatus is not null && _updateStatus.Phase != ServerUpdatePhase.Idle)
            {
                content.AddContent(1, RenderParagraph(UpdatePhaseClass, UpdatePhaseText));
            }

            if (_updateMessage is not null)
            {
                content.AddContent(2, RenderParagraph("form-error", _updateMessage));
            }
        },
        RenderButton(
            ButtonVariant.Outline,
            EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(RequestUpdateAsync)),
            _updateRequesting,
            L["ServerUpdate_Action"]));

    /// <summary>
    /// Card for the two-step sweep: a check button that always runs the preview, and a destructive
    /// delete button added only after a preview found something.
    /// </summary>
    private RenderFragment RenderSweepCard() => RenderCard(
        "mt-6 max-w-xl",
        L["Sweep_Title"],
        content =>
        {
            content.AddContent(0, RenderParagraph("form-hint", L["Sweep_Hint"]));

            if (_sweepMessage is not null)
            {
                content.AddContent(1, RenderParagraph("form-hint", _sweepMessage));
            }

            if (_sweepError is not null)
            {
                content.AddContent(2, RenderParagraph("form-error", _sweepError));
            }
        },
        footer =>
        {
            footer.AddContent(0, RenderButton(
                ButtonVariant.Outline,
                EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => SweepAsync(false))),
                _sweeping,
                _sweeping ? L["Sweep_Running"] : L["Sweep_Check"]));

            // _sweepFound is set only by a preview and reset by a deletion, so this button exists
            // only between a preview with results and the next deletion.
            if (_sweepFound > 0)
            {
                footer.AddContent(1, RenderButton(
                    ButtonVariant.Destructive,
                    EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => SweepAsync(true))),
                    _sweeping,
                    L["Sweep_Delete"]));
            }
        });

    /// <summary>
    /// Renders a heading with a help tip above a sortable, paged data grid of the loaded audit
    /// entries.
    /// </summary>
    private RenderFragment RenderAudit() => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-header mt-6");
        builder.OpenElement(2, "h2");
        builder.AddContent(3, L["Audit_Title"].Value);
        builder.AddContent(4, " ");
        builder.OpenComponent<HelpTip>(5);
        builder.AddComponentParameter(6, "Text", L["Audit_Hint"].Value);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<BbDataGrid<AuditEntry>>(7);
        builder.AddComponentParameter(8, "Items", _auditEntries);
        // Keying rows by Id lets the grid keep row identity when the list is reloaded.
        builder.AddComponentParameter(9, "ItemKey", new Func<AuditEntry, object>(item => item.Id));
        builder.AddComponentParameter(10, "Class", "mt-4 grid-fill");
        builder.AddComponentParameter(11, "TableClass", "grid-fill-table");
        builder.AddComponentParameter(12, "ShowPagination", true);
        // The page size equals the fetch limit, so all loaded records fit on one page.
        builder.AddComponentParameter(13, "PageSize", AuditLimit);
        builder.AddComponentParameter(14, "EmptyTemplate", (RenderFragment)(empty =>
        {
            empty.OpenElement(0, "div");
            empty.AddAttribute(1, "class", "grid-empty");
            empty.AddContent(2, L["Grid_Empty"].Value);
            empty.CloseElement();
        }));
        builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(columns =>
        {
            columns.OpenComponent<BbDataGridPropertyColumn<AuditEntry, DateTime>>(0);
            // The column converts each timestamp to local time and shows it with the general short
            // date and time format.
            columns.AddComponentParameter(1, "Property", (Expression<Func<AuditEntry, DateTime>>)(item => item.At.ToLocalTime()));
            columns.AddComponentParameter(2, "Title", L["Audit_ColumnAt"].Value);
            columns.AddComponentParameter(3, "Format", "g");
            columns.AddComponentParameter(4, "Sortable", true);
            columns.CloseComponent();

            columns.OpenComponent<BbDataGridPropertyColumn<AuditEntry, string>>(5);
            columns.AddComponentParameter(6, "Property", (Expression<Func<AuditEntry, string>>)(item => item.AccountName));
            columns.AddComponentParameter(7, "Title", L["Audit_ColumnActor"].Value);
            columns.AddComponentParameter(8, "Sortable", true);
            columns.CloseComponent();

            columns.OpenComponent<BbDataGridTemplateColumn<AuditEntry>>(9);
            columns.AddComponentParameter(10, "Title", L["Audit_ColumnAction"].Value);
            columns.AddComponentParameter(11, "ChildContent", (RenderFragment<AuditEntry>)(entry => cell =>
            {
                cell.OpenComponent<BbBadge>(0);
                cell.AddComponentParameter(1, "Variant", BadgeVariant.Secondary);
                cell.AddAttribute(2, "ChildContent", (RenderFragment)(badge =>
                    badge.AddContent(0, L[$"Audit_Action{entry.Action}"].Value)));
                cell.CloseComponent();
            }));
            columns.CloseComponent();

            columns.OpenComponent<BbDataGridTemplateColumn<AuditEntry>>(12);
            columns.AddComponentParameter(13, "Title", L["Audit_ColumnTarget"].Value);
            columns.AddComponentParameter(14, "ChildContent", (RenderFragment<AuditEntry>)(entry => cell =>
            {
                cell.OpenComponent<BbBadge>(0);
                cell.AddComponentParameter(1, "Variant", BadgeVariant.Outline);
                cell.AddAttribute(2, "ChildContent", (RenderFragment)(badge =>
                    badge.AddContent(0, L[$"Audit_Target{entry.TargetType}"].Value)));
                cell.CloseComponent();
                cell.AddContent(3, " ");
                cell.AddContent(4, entry.TargetName);
            }));
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Shared card shell: the CSS class is applied and the header and footer are rendered only when
    /// provided, while the content fragment is always placed in the card body.
    /// </summary>
    private static RenderFragment RenderCard(string? cssClass, string? title, RenderFragment content, RenderFragment? footer = null) => builder =>
    {
        builder.OpenComponent<BbCard>(0);

        if (cssClass is not null)
        {
            builder.AddComponentParameter(1, "Class", cssClass);
        }

        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            if (title is not null)
            {
                card.OpenComponent<BbCardHeader>(0);
                card.AddAttribute(1, "ChildContent", (RenderFragment)(header =>
                {
                    header.OpenComponent<BbCardTitle>(0);
                    header.AddAttribute(1, "ChildContent", (RenderFragment)(text => text.AddContent(0, title)));
                    header.CloseComponent();
                }));
                card.CloseComponent();
            }

            card.OpenComponent<BbCardContent>(2);
            card.AddAttribute(3, "ChildContent", content);
            card.CloseComponent();

            if (footer is not null)
            {
                card.OpenComponent<BbCardFooter>(4);
                card.AddAttribute(5, "ChildContent", footer);
                card.CloseComponent();
            }
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Outlined or destructive button whose click is wired through an EventCallback bound to this
    /// component, so Blazor re-renders the page after the handler's task completes.
    /// </summary>
    private static RenderFragment RenderButton(ButtonVariant variant, EventCallback<MouseEventArgs> onClick, bool disabled, string text) => builder =>
    {
        builder.OpenComponent<BbButton>(0);
        builder.AddComponentParameter(1, "Variant", variant);
        builder.AddComponentParameter(2, "OnClick", onClick);
        builder.AddComponentParameter(3, "Disabled", disabled);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(label => label.AddContent(0, text)));
        builder.CloseComponent();
    };

    /// <summary>
    /// A null text still renders an empty paragraph with the given class.
    /// </summary>
    private static RenderFragment RenderParagraph(string cssClass, string? text) => builder =>
    {
        builder.OpenElement(0, "p");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddContent(2, text);
        builder.CloseElement();
    };

    /// <summary>
    /// Label and value are rendered as two spans in one row; a null value leaves its span empty.
    /// </summary>
    private static RenderFragment RenderMetricRow(string? label, string? value) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "metric-row");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "metric-label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "metric-value");
        builder.AddContent(7, value);
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Caption and formatted percent above a capacity bar, with an optional line below it. The text
    /// shows the raw value, while the bar width is clamped by CssPercent, so a reading of 130
    /// prints "130 %" but fills the track exactly.
    /// </summary>
    private RenderFragment RenderUsage(string caption, double percent, string? trailing) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "metric-usage");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "metric-usage-header");
        builder.OpenElement(4, "span");
        builder.AddContent(5, caption);
        builder.CloseElement();
        builder.OpenElement(6, "span");
        builder.AddContent(7, FormatPercent(percent));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "capacity-bar");
        builder.AddAttribute(10, "role", "presentation");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "capacity-bar-fill");
        builder.AddAttribute(13, "style", $"width: {CssPercent(percent)}%");
        builder.CloseElement();
        builder.CloseElement();

        if (trailing is not null)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "metric-usage-caption");
            builder.AddContent(16, trailing);
            builder.CloseElement();
        }

        builder.CloseElement();
    };
}

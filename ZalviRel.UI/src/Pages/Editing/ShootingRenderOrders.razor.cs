/*
 * Code-behind for a Blazor page section that lists a shooting's recent render orders and lets the
 * user order a new DaVinci Resolve render on a chosen host. Orders come from the render order
 * repository: they load on init and reload whenever the catalog notifier reports a render order
 * change. Opening the form asks the optional Resolve render service for the open project's
 * timelines and presets, and asks the host inventory for hosts that can render. It then fills a
 * RenderForm with defaults. Submitting turns that form into a ResolveRenderChoice, closes the form
 * and reloads. When the Resolve service is not registered, opening, ordering and fetching all
 * return at once.
 */
using BlazorBlueprint.Primitives;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Editing.Resolve;
using ZalviRel.Core.Editing.Resolve.Render;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Renders;
using ZalviRel.Core.Models.Renders;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Renders;
using ZalviRel.Interfaces.Editing.Resolve;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Hosts;
using ZalviRel.UI.Components;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Jobs;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using BlazorBlueprint.Components;

namespace ZalviRel.UI.Pages.Editing;

public partial class ShootingRenderOrders
{
    /// <summary>
    /// Default preset when the project offers it. It is also used when the project lists no presets
    /// at all, so the form can then hold a name that appears in no option.
    /// </summary>
    private const string FallbackPreset = "H.264 Master";

    /// <summary>
    /// Bound state of the order form; the component treats a null _form as the form being closed.
    /// </summary>
    private sealed class RenderForm
    {
        public string Timeline { get; set; } = string.Empty;
        public bool InOut { get; set; }
        public string Preset { get; set; } = string.Empty;
        public Guid Device { get; set; }
    }

    /// <summary>
    /// Replaced wholesale by every LoadAsync; an unreachable catalog leaves it empty rather than
    /// stale.
    /// </summary>
    private IReadOnlyList<Core.Models.Renders.RenderOrder> _orders = [];
    /// <summary>
    /// Kept so HasRange, MarkIn and MarkOut can be looked up again by timeline name after the form
    /// opens.
    /// </summary>
    private IReadOnlyList<ResolveTimeline> _timelines = [];
    private IReadOnlyList<SelectOption<string>> _timelineOptions = [];
    private IReadOnlyList<SelectOption<string>> _presetOptions = [];
    private IReadOnlyList<SelectOption<Guid>> _deviceOptions = [];
    /// <summary>
    /// Host Id to name, built from the same host list as the device options; used for the order's
    /// device name and the success toast.
    /// </summary>
    private Dictionary<Guid, string> _deviceNames = [];
    private RenderForm? _form;
    /// <summary>
    /// True while an open, order or fetch call is in flight; CancelAsync does not set it.
    /// </summary>
    private bool _working;

    [Parameter, EditorRequired] public Shooting Shooting { get; set; } = null!;

    [Inject] private IRenderOrderRepository Orders { get; set; } = null!;
    [Inject] private IHostInventoryRepository Hosts { get; set; } = null!;
    [Inject] private ICatalogNotifier Notifier { get; set; } = null!;
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;

    /// <summary>Render dispatch is server-only — Resolve scripting is plugged in, and the order pass
    /// needs the same hosting as the Resolve panel.</summary>
    private IResolveRenders? Renders => Services.GetService(typeof(IResolveRenders)) as IResolveRenders;

    protected override async Task OnInitializedAsync()
    {
        // Dispose removes this handler again, so the subscription lives exactly as long as the
        // component.
        Notifier.Changed += OnCatalogChanged;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            _orders = await Orders.GetForShootingAsync(Shooting.Id, RenderOrderDefaults.RecentPerShooting);
        }
        catch (HttpRequestException)
        {
            _orders = [];
        }
    }

    private void OnCatalogChanged(CatalogArea area)
    {
        // The notifier raises for every catalog area; only render order changes matter here.
        if (area != CatalogArea.RenderOrders)
        {
            return;
        }

        // The event can arrive outside the renderer's context, so the reload and re-render run
        // through InvokeAsync; the task is discarded, not awaited.
        _ = InvokeAsync(async () =>
        {
            await LoadAsync();
            StateHasChanged();
        });
    }

    /// <summary>Opens the order form: the open Resolve project's timelines and presets, and the
    /// hosts whose Resolve can render (this machine first).</summary>
    private async Task OpenFormAsync()
    {
        if (Renders is not { } renders)
        {
            return;
        }

        _working = true;
        try
        {
            var options = await renders.GetOptionsAsync(Shooting.Id);
            // A render needs a successful bridge call, an open project and at least one timeline;
            // anything else gets the same warning.
            if (options.Status != BridgeStatus.Ok || !options.ProjectOpen || options.Timelines.Count == 0)
            {
                Toasts.Warning(L["Resolve_RenderNeedsProject"], L["Resolve_CardTitle"]);
                return;
            }

            // Descending on a bool puts this machine first, then the other render-capable hosts
            // with the most recently seen first.
            var hosts = (await Hosts.GetHostsAsync())
                .Select(entry => entry.Host)
                .Where(host => host.CanRender)
                .OrderByDescending(host => HostIdentity.IsThisMachine(host.Id))
                .ThenByDescending(host => host.LastSeenAt)
                .ToList();
            if (hosts.Count is 0)
            {
                Toasts.Warning(L["Resolve_RenderNoDevice"], L["Resolve_CardTitle"]);
                return;
            }

            _timelines = options.Timelines;
            _timelineOptions = options.Timelines
                .Select(timeline => new SelectOption<string>(timeline.Name, timeline.Name))
                .ToList();
            _presetOptions = options.Presets
                .Select(preset => new SelectOption<string>(preset, preset))
                .ToList();
            _deviceNames = hosts.ToDictionary(host => host.Id, host => host.Name);
            _deviceOptions = hosts
                .Select(host => new SelectOption<Guid>(
                    host.Id,
                    HostIdentity.IsThisMachine(host.Id)
                        ? L["Resolve_RenderThisDeviceFormat", host.Name].Value
                        : host.Name))
                .ToList();

            // Prefers the timeline Resolve reports as current; falls back to the first, which
            // exists because of the count check above.
            var timeline = options.Timelines.FirstOrDefault(entry => entry.Name == options.CurrentTimeline)
                ?? options.Timelines[0];
            _form = new RenderForm
            {
                Timeline = timeline.Name,
                InOut = timeline.HasRange,
                Preset = options.Presets.Contains(FallbackPreset) || options.Presets.Count is 0
                    ? FallbackPreset
                    : options.Presets[0],
                Device = hosts[0].Id,
            };
        }
        catch (HttpRequestException)
        {
            Toasts.Error(L["Resolve_RenderCatalogUnreachable"], L["Resolve_CardTitle"]);
        }
        finally
        {
            _working = false;
        }
    }

    /// <summary>Switching the timeline re-defaults the range choice: an in/out range falls back to
    /// whole timeline when the timeline has none.</summary>
    private void SelectTimeline(string name)
    {
        if (_form is not { } form)
        {
            return;
        }

        form.Timeline = name;
        // An unknown timeline name counts as having no range, so InOut resets to false.
        form.InOut = TimelineOf(name)?.HasRange ?? false;
    }

    private IReadOnlyList<SelectOption<bool>> RangeOptions()
    {
        // Without a form, or with a timeline lacking a range, only the whole-timeline choice is
        // offered.
        if (_form is not { } form || TimelineOf(form.Timeline)?.HasRange is not true)
        {
            return [new SelectOption<bool>(false, L["Resolve_RenderRangeWhole"])];
        }

        return
        [
            new SelectOption<bool>(false, L["Resolve_RenderRangeWhole"]),
            new SelectOption<bool>(true, L["Resolve_RenderRangeInOut"]),
        ];
    }

    private ResolveTimeline? TimelineOf(string name) =>
        _timelines.FirstOrDefault(timeline => timeline.Name == name);

    /// <summary>Clicking start commits the order: the server exports the project and queues the
    /// order for the render device.</summary>
    private async Task OrderAsync()
    {
        if (_form is not { } form || Renders is not { } renders)
        {
            return;
        }

        var timeline = TimelineOf(form.Timeline);
        // Both the user's choice and the timeline's current range must agree. This guards against
        // an InOut left set for a timeline with no range.
        var range = form.InOut && timeline?.HasRange is true;
        _working = true;
        try
        {
            // Null marks mean the whole timeline; an unknown device Id sends an empty device name.
            var result = await renders.OrderAsync(Shooting.Id, new ResolveRenderChoice(
                form.Timeline, form.Preset,
                range ? timeline!.MarkIn : null,
                range ? timeline!.MarkOut : null,
                form.Device, _deviceNames.GetValueOrDefault(form.Device, string.Empty)));

            // An export failure shows its detail, or the status name if there is no detail. The
            // form stays open for another try.
            if (result.ExportFailure is { } failure)
            {
                Toasts.Error(L["Resolve_RenderExportFailedFormat",
                    failure.ErrorDetail ?? failure.Status.ToString()], L["Resolve_CardTitle"]);
                return;
            }

            Toasts.Success(L["Resolve_RenderOrderedFormat", form.Timeline,
                _deviceNames.GetValueOrDefault(form.Device, string.Empty)], L["Resolve_CardTitle"]);
            // Closing the form only after success; the reload then shows the new order.
            _form = null;
            await LoadAsync();
        }
        catch (HttpRequestException)
        {
            Toasts.Error(L["Resolve_RenderCatalogUnreachable"], L["Resolve_CardTitle"]);
        }
        finally
        {
            _working = false;
        }
    }

    private async Task CancelAsync(Core.Models.Renders.RenderOrder order)
    {
        try
        {
            await Orders.CancelAsync(order.Id);
        }
        catch (HttpRequestException)
        {
            Toasts.Error(L["Resolve_RenderCatalogUnreachable"], L["Resolve_CardTitle"]);
        }

        // Reloads whether or not the cancel call succeeded, so the list shows the catalog's actual
        // state.
        await LoadAsync();
    }

    private async Task FetchAsync(Core.Models.Renders.RenderOrder order)
    {
        if (Renders is not { } renders)
        {
            return;
        }

        _working = true;
        try
        {
            // A null result means nothing was fetched and becomes a warning; otherwise the
            // returned value appears in the success toast.
            var local = await renders.FetchAsync(order);
            if (local is not null)
            {
                Toasts.Success(L["Resolve_RenderFetchedFormat", local], L["Resolve_CardTitle"]);
            }
            else
            {
                Toasts.Warning(L["Resolve_RenderFetchMissing"], L["Resolve_CardTitle"]);
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            Toasts.Error(L["Resolve_RenderCatalogUnreachable"], L["Resolve_CardTitle"]);
        }
        finally
        {
            _working = false;
        }
    }

    /// <summary>
    /// Only an order with both marks set counts as an in/out range; a single mark reads as the
    /// whole timeline.
    /// </summary>
    private string RangeOf(Core.Models.Renders.RenderOrder order) =>
        order.MarkIn is not null && order.MarkOut is not null
            ? L["Resolve_RenderRangeInOut"]
            : L["Resolve_RenderRangeWhole"];

    /// <summary>
    /// Every status not listed, including any added later, reads as cancelled; rendering statuses
    /// show the order's percent.
    /// </summary>
    private string StatusOf(Core.Models.Renders.RenderOrder order) => order.Status switch
    {
        RenderOrderStatus.Pending or RenderOrderStatus.Queued or RenderOrderStatus.Waiting => L["Resolve_RenderWaiting"],
        RenderOrderStatus.Rendering or RenderOrderStatus.Running => L["Resolve_RenderRenderingFormat", order.Percent],
        RenderOrderStatus.Uploading => L["Resolve_RenderUploading"],
        RenderOrderStatus.Completed or RenderOrderStatus.Done => L["Resolve_RenderCompleted"],
        RenderOrderStatus.Failed => L["Resolve_RenderFailed"],
        _ => L["Resolve_RenderCancelled"],
    };

    /// <summary>
    /// Only Completed, Done and Failed get a distinct badge; open states share the outline style.
    /// </summary>
    private static BlazorBlueprint.Components.BadgeVariant BadgeOf(RenderOrderStatus status) => status switch
    {
        RenderOrderStatus.Completed or RenderOrderStatus.Done => BlazorBlueprint.Components.BadgeVariant.Secondary,
        RenderOrderStatus.Failed => BlazorBlueprint.Components.BadgeVariant.Destructive,
        _ => BlazorBlueprint.Components.BadgeVariant.Outline,
    };

    public void Dispose()
    {
        // Unsubscribing stops the notifier from calling into a disposed component.
        Notifier.Changed -= OnCatalogChanged;
        GC.SuppressFinalize(this);
    }
}

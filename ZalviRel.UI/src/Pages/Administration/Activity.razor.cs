/*
 * A Blazor page at /activity that shows the host inventory and the most recent work runs. Both
 * lists load in parallel on initialization and then again every five seconds from a timer loop
 * started after the first render. The loaders swallow every exception except cancellation, so a
 * failed fetch leaves the previous list on screen. One CancellationTokenSource is shared by
 * initialization, the refresh loop and page-size changes, and Dispose cancels it to stop the loop
 * and any load still running. The markup is built by hand in C#, and helper methods render the
 * host card, the empty-grid template, the grid columns and the cells.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq.Expressions;
using System.Security.Claims;
using BlazorBlueprint.Components;
using BlazorBlueprint.Primitives;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Models.Hosts;
using ZalviRel.Core.Work;
using ZalviRel.Interfaces.Repositories.Hosts;
using ZalviRel.UI.Components;
using ZalviRel.UI.Localization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages.Administration;

[Route("/activity")]
public class Activity : ComponentBase, IDisposable
{
    /// <summary>One coherent 5 s snapshot cadence for the host list and the run history.</summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Its token is passed to every load; Dispose cancels it, which ends the refresh loop and any
    /// fetch still in flight.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Starting empty lets the first render, which can happen before the loads finish, show the "—"
    /// hint and the empty-grid template instead of failing on null.
    /// </summary>
    private IReadOnlyList<HostInventoryEntry> _hosts = [];
    private IReadOnlyList<WorkRun> _runs = [];

    /// <summary>Single source of truth for the history window and the fetch size.</summary>
    private int _runLimit = HostWorkDefaults.RunPageSizes[0];

    /// <summary>
    /// Filled once in the constructor and passed to the page-size select on every render.
    /// </summary>
    private readonly IReadOnlyList<SelectOption<int>> _runLimitOptions;

    public Activity()
    {
        var options = new List<SelectOption<int>>();
        // Each allowed page size becomes an option whose label is the number formatted in the
        // current UI culture.
        options.AddRange(HostWorkDefaults.RunPageSizes.Select(size => new SelectOption<int>(size, size.ToString(CultureInfo.CurrentCulture))));
        _runLimitOptions = options;
    }

    [Inject]
    private IHostWorkRepository Work { get; set; } = null!;

    [Inject]
    private IHostInventoryRepository HostInventory { get; set; } = null!;

    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = null!;

    /// <inheritdoc />
    protected override Task OnInitializedAsync() =>
        Task.WhenAll(LoadHostsAsync(_cancellation.Token), LoadRunsAsync(_cancellation.Token));

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The loop below must start only once; a later render must not add a second timer.
        if (!firstRender)
            return;

        var token = _cancellation.Token;
        // The using declaration disposes the timer when this method returns, which happens only
        // after cancellation.
        using var timer = new PeriodicTimer(RefreshInterval);

        // No tick fires right away, so the first refresh comes five seconds after this render;
        // OnInitializedAsync has already done the first load.
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                await Task.WhenAll(LoadHostsAsync(token), LoadRunsAsync(token));
                // The timer loop is not a Blazor event, so the component does not re-render on its
                // own; without this call, refreshed data would not appear.
                StateHasChanged();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Fetches up to _runLimit runs; on any failure other than cancellation, _runs keeps its last
    /// value, and cancellation reaches the caller.
    /// </summary>
    private async Task LoadRunsAsync(CancellationToken cancellationToken)
    {
        try
        {
            _runs = await Work.GetRecentRunsAsync(_runLimit, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Same pattern as LoadRunsAsync: a failed fetch keeps the previous host list, and cancellation
    /// propagates.
    /// </summary>
    private async Task LoadHostsAsync(CancellationToken cancellationToken)
    {
        try
        {
            _hosts = await HostInventory.GetHostsAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
    }

    private async Task OnRunLimitChangedAsync(int limit)
    {
        // The limit is set before reloading so that the fetch uses the new size; the EventCallback
        // then re-renders the page once the reload completes.
        _runLimit = limit;
        await LoadRunsAsync(_cancellation.Token);
    }

    /// <summary>
    /// Example: Done 2 of Total 3 gives 66.67, shown as "67"; Done 12 of Total 10 is clamped to
    /// "100". A Total of zero or less yields "0" and avoids a division by zero. The result feeds a
    /// CSS width.
    /// </summary>
    private static string RunPercent(WorkRun run) =>
        run.Total > 0
            ? Math.Clamp(run.Done * 100.0 / run.Total, 0, 100).ToString("0", CultureInfo.InvariantCulture)
            : "0";

    private static string RunDuration(WorkRun run)
    {
        // A run with no FinishedAt is measured up to the current UTC time, so the shown duration
        // of an open run grows with each refresh.
        var duration = (run.FinishedAt ?? DateTime.UtcNow) - run.StartedAt;
        // A negative span shows "—". Otherwise 95 s gives "1:35", and 1 h 2 min 5 s gives
        // "1:02:05".
        return duration < TimeSpan.Zero
            ? "—"
            : duration.ToString(duration.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Completed maps to the secondary style and Failed to destructive; any other outcome gets the
    /// outline style.
    /// </summary>
    private static BadgeVariant OutcomeVariant(WorkRunOutcome outcome) => outcome switch
    {
        WorkRunOutcome.Completed => BadgeVariant.Secondary,
        WorkRunOutcome.Failed => BadgeVariant.Destructive,
        _ => BadgeVariant.Outline,
    };

    /// <inheritdoc />
    public void Dispose()
    {
        // Cancellation happens before disposal, so the refresh loop and pending loads see a
        // cancelled token instead of a disposed source.
        _cancellation.Cancel();
        _cancellation.Dispose();
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed per source position, with gaps, so Blazor's diff can
        // match frames between renders; they must stay constant and must not be computed at run
        // time.
        builder.OpenComponent<PageTitle>(0);
        // The page title fills the localized format string with the localized navigation name.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(2, L["PageTitle_Format", L["Nav_Activity"].Value].Value)));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "admin-page");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "page-header");
        builder.OpenElement(10, "h1");
        builder.AddContent(12, L["Nav_Activity"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<BbCard>(14);
        builder.AddComponentParameter(15, "Class", "mt-6 max-w-xl");
        // The card body is delegated to BuildHostsCard, which reads _hosts at render time.
        builder.AddAttribute(16, "ChildContent", (RenderFragment)BuildHostsCard);
        builder.CloseComponent();

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "page-header mt-6");
        builder.OpenElement(52, "h2");
        builder.AddContent(54, L["Work_OverviewTitle"].Value);
        builder.AddContent(55, " ");
        builder.OpenComponent<HelpTip>(56);
        builder.AddComponentParameter(57, "Text", L["Work_OverviewHint"].Value);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "work-page-size");
        builder.OpenComponent<BbFormFieldSelect<int>>(62);
        builder.AddComponentParameter(63, "Value", _runLimit);
        // The callback targets this component, so Blazor re-renders it after
        // OnRunLimitChangedAsync finishes.
        builder.AddComponentParameter(64, "ValueChanged", EventCallback.Factory.Create<int>(this, OnRunLimitChangedAsync));
        builder.AddComponentParameter(65, "Options", _runLimitOptions);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // Row keys are run ids, so the grid can match rows across refreshes; its pagination splits
        // only the runs already fetched, 100 per page.
        builder.OpenComponent<BbDataGrid<WorkRun>>(67);
        builder.AddComponentParameter(68, "Items", _runs);
        builder.AddComponentParameter(69, "ItemKey", (Func<WorkRun, object>)(r => r.Id));
        builder.AddComponentParameter(70, "Class", "mt-4 grid-fill");
        builder.AddComponentParameter(71, "TableClass", "grid-fill-table");
        builder.AddComponentParameter(72, "ShowPagination", true);
        builder.AddComponentParameter(73, "PageSize", 100);
        builder.AddComponentParameter(74, "EmptyTemplate", (RenderFragment)BuildEmptyRuns);
        builder.AddComponentParameter(79, "Columns", (RenderFragment)BuildRunColumns);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the card header with its localized title and hands the body to BuildHostsContent.
    /// </summary>
    private void BuildHostsCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbCardHeader>(17);
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<BbCardTitle>(19);
            header.AddAttribute(20, "ChildContent", (RenderFragment)(title =>
                title.AddContent(21, L["Server_HostsTitle"].Value)));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<BbCardContent>(23);
        builder.AddAttribute(24, "ChildContent", (RenderFragment)BuildHostsContent);
        builder.CloseComponent();
    }

    private void BuildHostsContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(25, "p");
        builder.AddAttribute(26, "class", "form-hint");
        builder.AddContent(28, L["Server_HostsHint"].Value);
        builder.CloseElement();

        // An empty host list, which also remains after a failed load that had no earlier data,
        // renders only a dash under the hint.
        if (_hosts.Count == 0)
        {
            builder.AddMarkupContent(29, "<p class=\"form-hint\">—</p>");
            return;
        }

        builder.OpenElement(30, "dl");
        builder.AddAttribute(31, "class", "detail-grid");
        // Each entry is deconstructed into the host and its count, which goes into the summary
        // text.
        foreach (var (host, count) in _hosts)
        {
            builder.OpenElement(33, "dt");
            builder.AddContent(35, host.Name);
            // The row whose id matches HostIdentity.Id gets an extra badge that marks it as the
            // host serving this page.
            if (host.Id == HostIdentity.Id)
            {
                builder.OpenComponent<BbBadge>(36);
                builder.AddComponentParameter(37, "Variant", BadgeVariant.Outline);
                builder.AddAttribute(38, "ChildContent", (RenderFragment)(badge =>
                    badge.AddContent(39, L["Server_ThisHost"].Value)));
                builder.CloseComponent();
            }

            // HostWorkDefaults.IsActive decides, from the last-seen time and the current UTC time,
            // whether the host gets the active badge.
            if (HostWorkDefaults.IsActive(host.LastSeenAt, DateTime.UtcNow))
            {
                builder.OpenComponent<BbBadge>(40);
                builder.AddComponentParameter(41, "Variant", BadgeVariant.Secondary);
                builder.AddAttribute(42, "ChildContent", (RenderFragment)(badge =>
                    badge.AddContent(43, L["Server_HostActive"].Value)));
                builder.CloseComponent();
            }

            builder.CloseElement();

            builder.OpenElement(45, "dd");
            // The last-seen time is converted to local time and formatted with the general short
            // pattern of the current culture.
            builder.AddContent(47, L["Server_HostSummary", count, host.LastSeenAt.ToLocalTime().ToString("g")].Value);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Content for the grid's EmptyTemplate when _runs has no items.
    /// </summary>
    private void BuildEmptyRuns(RenderTreeBuilder builder)
    {
        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "grid-empty");
        builder.AddContent(78, L["Work_Empty"].Value);
        builder.CloseElement();
    }

    /// <summary>
    /// Defines the grid columns in order; only the host, shooting and start-time columns are
    /// sortable.
    /// </summary>
    private void BuildRunColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbDataGridPropertyColumn<WorkRun, string>>(80);
        builder.AddComponentParameter(81, "Property", (Expression<Func<WorkRun, string>>)(r => r.HostName));
        builder.AddComponentParameter(82, "Title", L["Work_ColumnHost"].Value);
        builder.AddComponentParameter(83, "Sortable", true);
        builder.CloseComponent();

        builder.OpenComponent<BbDataGridTemplateColumn<WorkRun>>(85);
        builder.AddComponentParameter(86, "Title", L["Work_ColumnKind"].Value);
        // The localization key is built from the Kind enum name, so each kind needs a matching
        // "Work_Kind…" resource entry.
        builder.AddComponentParameter(87, "ChildContent", (RenderFragment<WorkRun>)(run => cell =>
            cell.AddContent(88, L[$"Work_Kind{run.Kind}"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<BbDataGridPropertyColumn<WorkRun, string>>(90);
        builder.AddComponentParameter(91, "Property", (Expression<Func<WorkRun, string>>)(r => r.ShootingTitle));
        builder.AddComponentParameter(92, "Title", L["Nav_Shootings"].Value);
        builder.AddComponentParameter(93, "Sortable", true);
        builder.CloseComponent();

        builder.OpenComponent<BbDataGridTemplateColumn<WorkRun>>(95);
        builder.AddComponentParameter(96, "Title", L["Work_ColumnProgress"].Value);
        builder.AddComponentParameter(97, "ChildContent", (RenderFragment<WorkRun>)ProgressCell);
        builder.CloseComponent();

        builder.OpenComponent<BbDataGridPropertyColumn<WorkRun, DateTime>>(115);
        // The start time is converted to local time inside the property expression, so both the
        // display and the sort use local time.
        builder.AddComponentParameter(116, "Property", (Expression<Func<WorkRun, DateTime>>)(r => r.StartedAt.ToLocalTime()));
        builder.AddComponentParameter(117, "Title", L["Work_ColumnStarted"].Value);
        builder.AddComponentParameter(118, "Format", "g");
        builder.AddComponentParameter(119, "Sortable", true);
        builder.CloseComponent();

        builder.OpenComponent<BbDataGridTemplateColumn<WorkRun>>(121);
        builder.AddComponentParameter(122, "Title", L["Work_ColumnDuration"].Value);
        builder.AddComponentParameter(123, "ChildContent", (RenderFragment<WorkRun>)(run => cell =>
            cell.AddContent(124, RunDuration(run))));
        builder.CloseComponent();

        builder.OpenComponent<BbDataGridTemplateColumn<WorkRun>>(126);
        builder.AddComponentParameter(127, "Title", L["Work_ColumnState"].Value);
        builder.AddComponentParameter(128, "ChildContent", (RenderFragment<WorkRun>)StateCell);
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws a bar whose fill width comes from RunPercent and a caption with the raw done and total
    /// counts.
    /// </summary>
    private RenderFragment ProgressCell(WorkRun run) => builder =>
    {
        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "work-progress");
        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "capacity-bar");
        builder.AddAttribute(103, "role", "presentation");
        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "capacity-bar-fill");
        builder.AddAttribute(107, "style", "width: " + RunPercent(run) + "%");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(110, "span");
        builder.AddAttribute(111, "class", "work-progress-caption");
        builder.AddContent(113, L["Work_ProgressFormat", run.Done, run.Total].Value);
        builder.CloseElement();
        builder.CloseElement();
    };

    private RenderFragment StateCell(WorkRun run) => builder =>
    {
        // A null outcome means the run has not finished, so it falls through to the running badge.
        if (run.Outcome is { } outcome)
        {
            builder.OpenComponent<BbBadge>(129);
            builder.AddComponentParameter(130, "Variant", OutcomeVariant(outcome));
            builder.AddAttribute(131, "ChildContent", (RenderFragment)(badge =>
                badge.AddContent(132, L[$"Work_Outcome{outcome}"].Value)));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<BbBadge>(133);
        builder.AddComponentParameter(134, "Variant", BadgeVariant.Default);
        builder.AddAttribute(135, "ChildContent", (RenderFragment)(badge =>
            badge.AddContent(136, L["Work_StateRunning"].Value)));
        builder.CloseComponent();
    };
}

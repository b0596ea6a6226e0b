/*
 * Runs a staged flow that brings existing folders into the library. The user lists root folders,
 * and a background discovery pass turns them into candidate rows. The user then edits each row's
 * title, client and project and picks which rows to include. The included rows go to the injected
 * runner, and the page draws its progress and final result until the user restarts. The `_view`
 * field is the single state switch: each handler moves it forward or back, and BuildRenderTree
 * draws one stage from it. The page takes its first view from the runner's current or last run,
 * subscribes to the runner's Changed event on initialization, and unsubscribes on disposal.
 */
using System.Linq.Expressions;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using BlazorBlueprint.Primitives;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Ingest.Inventory;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Components;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages.Import;

/// <summary>
/// Brings an existing archive into the library: pick the folders, review the shooting candidates,
/// confirm, and let the app build the shootings.
/// </summary>
[Route("/inventory")]
public class Inventory : ComponentBase, IDisposable
{
    [Inject] IInventoryDiscoveryService Discovery { get; set; } = null!;
    [Inject] IInventoryRunner Runner { get; set; } = null!;
    [Inject] IClientRepository ClientRepository { get; set; } = null!;
    [Inject] IProjectRepository ProjectRepository { get; set; } = null!;
    [Inject] IFolderPicker FolderPicker { get; set; } = null!;
    [Inject] ISettingsRepository Settings { get; set; } = null!;
    [Inject] ToastService Toasts { get; set; } = null!;
    /// <summary>
    /// Used only to probe for an optional service; GetService returns null for an unregistered type
    /// instead of failing like the required injections above.
    /// </summary>
    [Inject] IServiceProvider Services { get; set; } = null!;
    [Inject] IStringLocalizer<Strings> L { get; set; } = null!;

    /// <summary>
    /// Stages in the order the page normally passes through them; Summary is drawn only while the
    /// runner holds a last result, otherwise nothing appears below the intro.
    /// </summary>
    internal enum InventoryView { Roots, Discovering, Review, Importing, Summary }

    /// <summary>
    /// Headroom of 1024 × 1024 × 1024 = 1,073,741,824 bytes that must stay free on the library
    /// volume after the incoming bytes land; FitsInLibrary adds it to the incoming total.
    /// </summary>
    private const long FreeSpaceHeadroomBytes = 1024L * 1024 * 1024;

    /// <summary>
    /// Localization keys for the header cells, in column order; the cells each row draws in
    /// RenderReview follow the same order: include, folder, title, client, project, content.
    /// </summary>
    private static readonly string[] ReviewColumns =
    {
        "Inventory_ColumnInclude", "Inventory_ColumnFolder", "Inventory_ColumnTitle",
        "Field_Client", "Field_Project", "Inventory_ColumnContent"
    };

    private InventoryView _view = InventoryView.Roots;
    /// <summary>
    /// Root folders to scan; AddRootAsync keeps it free of case-insensitive duplicates.
    /// </summary>
    private readonly List<string> _roots = new();
    /// <summary>
    /// One row per discovered candidate, cleared at each discovery and on Restart; every derived
    /// total is computed from it.
    /// </summary>
    private readonly List<CandidateRow> _rows = new();
    /// <summary>
    /// Paths discovery could not read; only their count is shown during review.
    /// </summary>
    private IReadOnlyList<string> _unreadable = Array.Empty<string>();
    /// <summary>
    /// Both set by LoadAssignmentOptionsAsync before each discovery; the free bytes stay null when
    /// the volume is not found or cannot be read, which turns off the space check.
    /// </summary>
    private string? _libraryRoot;
    private long? _libraryFreeBytes;
    private IReadOnlyList<SelectOption<Guid?>> _clientOptions = Array.Empty<SelectOption<Guid?>>();
    private IReadOnlyList<SelectOption<Guid?>> _projectOptions = Array.Empty<SelectOption<Guid?>>();
    /// <summary>
    /// Set once in OnInitialized and only decides whether the looks hint is drawn.
    /// </summary>
    private bool _rendersLooks;
    /// <summary>
    /// Handed to the runner at start; on by default.
    /// </summary>
    private bool _queueAnalysis = true;

    /// <summary>
    /// Token source of the discovery in flight, kept so StopSearch and Dispose can cancel it; null
    /// whenever no discovery is running.
    /// </summary>
    private CancellationTokenSource? _search;
    /// <summary>
    /// Latest discovery report and when the page last redrew for one; see OnSearchProgress for the
    /// throttling.
    /// </summary>
    private InventoryDiscoveryProgress? _searchProgress;
    private DateTime _searchDrawnAt;
    private static readonly TimeSpan SearchRedrawInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Read from the runner on every render rather than copied, so the page reflects a run that
    /// began or ended while it was not showing.
    /// </summary>
    private InventoryImportProgress? Progress => Runner.Current;
    private InventoryImportResult? Result => Runner.LastResult;

    protected override void OnInitialized()
    {
        // The looks hint only shows when the looks module is registered.
        _rendersLooks = Services.GetService<ILightroomLooks>() is not null;
        // Removed again in Dispose; otherwise the runner would keep a reference to this page and
        // keep calling into it after disposal.
        Runner.Changed += OnRunnerChanged;

        // Lands on Importing if a run is already alive, on Summary if one has finished.
        _view = Runner switch
        {
            { Current: not null } => InventoryView.Importing,
            { LastResult: not null } => InventoryView.Summary,
            _ => InventoryView.Roots
        };
    }

    /// <summary>
    /// The redraw goes through InvokeAsync because the handler does not assume it runs on the
    /// renderer's context; the returned task is discarded.
    /// </summary>
    private void OnRunnerChanged()
    {
        // A run that ended since the last drawing surfaces its result rather than parking on 100%.
        if (_view == InventoryView.Importing && Runner.Current is null)
            _view = InventoryView.Summary;
        _ = InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        Runner.Changed -= OnRunnerChanged;
        // Trips the token of a discovery still running; DiscoverAsync then takes its cancellation
        // branch and disposes the source itself.
        _search?.Cancel();
    }

    #region Derived totals

    /// <summary>
    /// Every total below is recomputed from _rows on each access, so checkbox and title edits show
    /// on the next render without cached state.
    /// </summary>
    private int SelectedCount => _rows.Count(row => row.Include);
    private IEnumerable<CandidateRow> Selected => _rows.Where(row => row.Include);

    /// <summary>
    /// Counts local and not-local media files, the same sum Start sends to the runner; 120 local
    /// plus 5 not local gives 125.
    /// </summary>
    private int SelectedFiles => Selected.Sum(row => row.Candidate.MediaFileCount + row.Candidate.NotLocalCount);
    /// <summary>
    /// Covers moves and copies alike; the space figures use IncomingBytes instead, which leaves out
    /// rows already on the library volume.
    /// </summary>
    private long SelectedBytes => Selected.Sum(row => row.Candidate.TotalBytes);

    /// <summary>Bytes the run copies: sources already on the library volume move, the rest copy.</summary>
    private long IncomingBytes => Selected.Where(row => !row.OnLibraryVolume).Sum(row => row.Candidate.TotalBytes);

    /// <summary>Free space on the library volume once the run would have finished, or null when the
    /// volume could not be read.</summary>
    private long? FreeAfterBytes => _libraryFreeBytes is { } free ? Math.Max(0, free - IncomingBytes) : null;

    /// <summary>Whether the incoming bytes fit with 1 GiB of headroom left free.</summary>
    private bool FitsInLibrary => _libraryFreeBytes is not { } free || IncomingBytes + FreeSpaceHeadroomBytes <= free;

    /// <summary>
    /// Needs the space check to pass and at least one included row with a non-blank title. With 10
    /// GiB free and 9.5 GiB incoming, 9.5 + 1 GiB headroom exceeds 10, so starting stays blocked
    /// although the bytes alone would fit.
    /// </summary>
    private bool CanStart => FitsInLibrary && _rows.Any(row => row.Include && !string.IsNullOrWhiteSpace(row.Title));

    #endregion


    #region Phase: roots

    private async Task AddRootAsync()
    {
        string? root = await FolderPicker.PickFolderAsync(L["Inventory_PickRoot"]);
        // A dismissed picker yields null. A folder already listed under any letter case is not
        // added again. RemoveRoot gets back the exact stored string, so its default comparison
        // finds it.
        if (root is not null && !_roots.Contains(root, StringComparer.OrdinalIgnoreCase))
            _roots.Add(root);
    }

    private void RemoveRoot(string root) => _roots.Remove(root);

    private async Task DiscoverAsync()
    {
        // Ignores a second click while a scan runs or after review has begun, and an empty root
        // list.
        if (_view != InventoryView.Roots || _roots.Count == 0) return;

        _view = InventoryView.Discovering;
        // Reset before scanning so an earlier review's rows and progress never mix with the new
        // ones; MinValue makes the first progress report redraw at once.
        _rows.Clear();
        _searchProgress = null;
        _searchDrawnAt = DateTime.MinValue;

        using CancellationTokenSource search = new CancellationTokenSource();
        // Published for StopSearch and Dispose; finally clears the field before the using
        // declaration disposes the source at method exit.
        _search = search;
        try
        {
            // Loaded first so the pickers and library volume are ready when review appears; a
            // failure here falls into the same catch clauses as discovery.
            await LoadAssignmentOptionsAsync();

            // Off the render thread — discovery is pure filesystem work over user-supplied storage.
            InventoryDiscoveryResult result = await Task.Run(
                () => Discovery.DiscoverAsync(_roots, progress: new DelegateProgress<InventoryDiscoveryProgress>(OnSearchProgress), cancellationToken: search.Token),
                search.Token);

            // Volumes are compared by name. If either the library's or the candidate's volume
            // cannot be found, the row counts as off the library volume and its bytes add to
            // IncomingBytes.
            DriveInfo? library = _libraryRoot is null ? null : SourcePaths.FindVolume(_libraryRoot);
            _rows.AddRange(result.Candidates.Select(candidate => new CandidateRow(candidate)
            {
                // On the library's volume a move is near-free; anywhere else the files get copied.
                OnLibraryVolume = library is not null && string.Equals(
                    SourcePaths.FindVolume(candidate.FolderPath)?.Name, library.Name, StringComparison.Ordinal)
            }));
            _unreadable = result.UnreadablePaths;
            // Review is set only after rows and unreadable paths are filled, so the next render
            // sees complete data.
            _view = InventoryView.Review;
        }
        catch (Exception exception) when (CatalogReachability.IsUnreachable(exception, search.Token))
        {
            // Exception filters run in order, so this clause judges every exception first; only
            // those it rejects reach the cancellation and file-system clauses.
            Toasts.Error(L["Catalog_UnreachableTitle"], L["Inventory_Discover"]);
            _view = InventoryView.Roots;
        }
        catch (OperationCanceledException)
        {
            // A user cancel returns to the root list silently and keeps the roots for another try.
            _view = InventoryView.Roots;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // File-system errors show their message and keep the roots; any other exception type
            // leaves the handler uncaught.
            Toasts.Error(L["Inventory_Discover"], exception.Message);
            _view = InventoryView.Roots;
        }
        finally
        {
            // Cleared on every outcome so a later StopSearch or Dispose never touches a disposed
            // source.
            _search = null;
            _searchProgress = null;
        }
    }

    private void OnSearchProgress(InventoryDiscoveryProgress value)
    {
        // An unthrottled redraw would repaint the page for every directory listed.
        _searchProgress = value;
        DateTime now = DateTime.UtcNow;
        // Each report is stored, but a redraw happens at most once per 250 ms and a skipped report
        // shows at the next one. Reports at 0, 100 and 300 ms redraw at 0 and 300 ms.
        if (now - _searchDrawnAt < SearchRedrawInterval) return;

        _searchDrawnAt = now;
        // Handed to the renderer with InvokeAsync, as the report may arrive on the thread running
        // the scan.
        _ = InvokeAsync(StateHasChanged);
    }

    private void StopSearch() => _search?.Cancel();

    private async Task LoadAssignmentOptionsAsync()
    {
        // A stored LibraryRoot setting wins; when it is absent the ingest default is used.
        _libraryRoot = await Settings.GetValueAsync("LibraryRoot") ?? IngestDefaults.DefaultLibraryRoot();

        // Only as a gate input: one invalid volume must not take the whole review down with it.
        try { _libraryFreeBytes = SourcePaths.FindVolume(_libraryRoot)?.AvailableFreeSpace; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { _libraryFreeBytes = null; }

        // Each list starts with a null entry so a row can carry no client or project; repository
        // order is kept.
        IReadOnlyList<Core.Models.Shootings.Client> clients = await ClientRepository.GetAllAsync();
        _clientOptions = new List<SelectOption<Guid?>> { new SelectOption<Guid?>(null, L["Option_NoClient"]) }
            .Concat(clients.Select(client => new SelectOption<Guid?>(client.Id, client.Name))).ToList();

        IReadOnlyList<Core.Models.Shootings.Project> projects = await ProjectRepository.GetAllAsync();
        // Built the same way as the client list, labelled by project title.
        _projectOptions = new List<SelectOption<Guid?>> { new SelectOption<Guid?>(null, L["Option_NoProject"]) }
            .Concat(projects.Select(project => new SelectOption<Guid?>(project.Id, project.Title))).ToList();
    }

    #endregion

    #region Phase: review

    /// <summary>
    /// These set Include on every row; CanStart and the totals follow on the next render since they
    /// read _rows.
    /// </summary>
    private void SelectAll() { foreach (CandidateRow row in _rows) row.Include = true; }
    private void SelectNone() { foreach (CandidateRow row in _rows) row.Include = false; }

    private void Start()
    {
        // Rechecked here because the button's disabled state is only as current as the last
        // render.
        if (_view != InventoryView.Review || !CanStart) return;

        // Only included rows become entries, in table order; titles are trimmed, so " Wedding " is
        // sent as "Wedding".
        List<InventoryImportEntry> entries = _rows.Where(row => row.Include).Select(row => new InventoryImportEntry(
            row.Candidate.FolderPath, row.Title.Trim(), row.ClientId, row.ProjectId,
            // Every media file discovery counted in the folder, local or not.
            row.Candidate.MediaFileCount + row.Candidate.NotLocalCount)).ToList();

        // The view moves on only when the runner accepts the run; if TryStart returns false the
        // review stays with all its edits.
        if (Runner.TryStart(entries, _queueAnalysis))
            _view = InventoryView.Importing;
    }

    /// <summary>
    /// Only asks the runner to cancel; the view moves to Summary in OnRunnerChanged once the runner
    /// reports no current run.
    /// </summary>
    private void Stop() => Runner.Cancel();

    private void Restart()
    {
        // Resets only page state; the runner's last result stays, and since _view returns to Roots
        // the summary is no longer drawn.
        _rows.Clear();
        _roots.Clear();
        _unreadable = Array.Empty<string>();
        _view = InventoryView.Roots;
    }

    /// <summary>
    /// Matches a result to its row by exact path to show the edited title; with no matching row, as
    /// after Restart, the raw path is shown.
    /// </summary>
    private string FolderLabel(InventoryImportFolderResult folder) =>
        _rows.FirstOrDefault(row => row.Candidate.FolderPath == folder.FolderPath)?.Title ?? folder.FolderPath;

    /// <summary>
    /// Needs both earliest and latest write times, otherwise returns null and no period line is
    /// drawn; each end shows as a local short date.
    /// </summary>
    private string? PeriodLabel(InventoryCandidate? candidate) =>
        candidate is not { EarliestWriteUtc: { } earliest, LatestWriteUtc: { } latest }
            ? null
            : L["Inventory_PeriodFormat", DateLabel(earliest), DateLabel(latest)].Value;

    /// <summary>
    /// File counts win when known, folder counts otherwise. 37 of 120 files gives round(30.83) =
    /// 31; with no file total and 2 of 5 folders done it gives 40; with neither total it stays 0.
    /// </summary>
    private static int ProgressPercent(InventoryImportProgress? progress) => progress switch
    {
        { FilesTotal: > 0 } p => (int)Math.Round(p.FilesDone * 100.0 / p.FilesTotal),
        { FoldersTotal: > 0 } p => (int)Math.Round(p.FoldersDone * 100.0 / p.FoldersTotal),
        _ => 0
    };

    /// <summary>
    /// Converts from UTC to local time, then formats with the current culture's short date pattern.
    /// </summary>
    private static string DateLabel(DateTime utc) => utc.ToLocalTime().ToString("d", System.Globalization.CultureInfo.CurrentCulture);

    #endregion

    #region Rendering

    /// <summary>
    /// The render tree is built by hand with literal sequence numbers. Each stage's render method
    /// keeps its own block of numbers (100s, 200s, and so on) so they never overlap.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(2, L["PageTitle_Format", L["Nav_Inventory"].Value].Value)));
        builder.CloseComponent();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "inventory");
        RenderText(builder, 20, "h1", null, L["Nav_Inventory"].Value);
        RenderText(builder, 30, "p", null, L["Inventory_Intro"].Value);

        // An unsupported folder picker replaces every stage, even a run already importing; in
        // Summary with no last result nothing is drawn here.
        if (!FolderPicker.IsSupported)
            RenderUnsupported(builder);
        else if (_view == InventoryView.Roots)
            RenderRoots(builder);
        else if (_view == InventoryView.Discovering)
            RenderDiscovering(builder);
        else if (_view == InventoryView.Review)
            RenderReview(builder);
        else if (_view == InventoryView.Importing)
            RenderImporting(builder);
        else if (Result is { } result)
            RenderSummary(builder, result);

        builder.CloseElement();
    }

    private void RenderUnsupported(RenderTreeBuilder builder)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "empty-state");
        RenderIcon(builder, 102, "server-off", 32);
        RenderText(builder, 110, "p", null, L["Inventory_Unsupported"].Value);
        builder.CloseElement();
    }

    private void RenderRoots(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbCard>(200);
        builder.AddComponentParameter(201, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<BbCardContent>(0);
            card.AddComponentParameter(1, "ChildContent", (RenderFragment)(content =>
            {
                if (_roots.Count == 0)
                {
                    RenderText(content, 0, "p", "form-hint", L["Inventory_RootsEmpty"].Value);
                }
                else
                {
                    content.OpenElement(10, "ul");
                    content.AddAttribute(11, "class", "inventory-roots");
                    // Each list item reuses the same sequence numbers, as repeated content in a
                    // render tree does.
                    foreach (string root in _roots)
                    {
                        content.OpenElement(12, "li");
                        RenderIcon(content, 13, "folder", 16);
                        RenderText(content, 20, "span", "inventory-root-path", root);
                        content.OpenComponent<BbButton>(30);
                        content.AddComponentParameter(31, "Variant", ButtonVariant.Ghost);
                        // A foreach variable is fresh per iteration, so each remove button
                        // captures and removes its own root.
                        content.AddComponentParameter(32, "OnClick", Click(() => RemoveRoot(root)));
                        content.AddComponentParameter(33, "ChildContent", (RenderFragment)(icon => RenderIcon(icon, 0, "x", 16)));
                        content.CloseComponent();
                        content.CloseElement();
                    }
                    content.CloseElement();
                }

                content.OpenElement(40, "div");
                content.AddAttribute(41, "class", "inventory-actions");
                RenderButton(content, 50, L["Inventory_PickRoot"].Value, Click(AddRootAsync), ButtonVariant.Outline);
                // Disabled with no roots; DiscoverAsync checks again, as a click can come from a
                // stale render.
                RenderButton(content, 60, L["Inventory_Discover"].Value, Click(DiscoverAsync), disabled: _roots.Count == 0);
                content.CloseElement();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderDiscovering(RenderTreeBuilder builder)
    {
        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "empty-state");
        RenderIcon(builder, 302, "search", 32);
        RenderText(builder, 310, "p", null, L["Inventory_Discovering"].Value);
        // Progress lines appear once the first report has arrived; before that only the heading
        // and cancel button show.
        if (_searchProgress is { } progress)
        {
            RenderText(builder, 320, "p", null, L["Inventory_SearchedFormat", progress.FoldersScanned].Value);
            RenderText(builder, 330, "p", "form-hint inventory-folder", progress.CurrentPath);
        }

        builder.OpenElement(340, "div");
        builder.AddAttribute(341, "class", "inventory-actions");
        // Trips the token given to discovery; DiscoverAsync then returns to Roots.
        RenderButton(builder, 350, L["Inventory_Cancel"].Value, Click(StopSearch), ButtonVariant.Outline);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderReview(RenderTreeBuilder builder)
    {
        // An empty result offers only a restart; the table, the unreadable count and the plan are
        // not drawn.
        if (_rows.Count == 0)
        {
            builder.OpenElement(400, "div");
            builder.AddAttribute(401, "class", "empty-state");
            RenderIcon(builder, 402, "search-x", 32);
            RenderText(builder, 410, "p", null, L["Inventory_NoCandidates"].Value);
            builder.CloseElement();
            RenderButton(builder, 420, L["Inventory_Again"].Value, Click(Restart), ButtonVariant.Outline);
            return;
        }

        builder.OpenElement(430, "div");
        builder.AddAttribute(431, "class", "selection-bar");
        // The caption gets the selected count and the total row count as format arguments.
        RenderText(builder, 432, "span", "selection-caption", L["Inventory_SelectedFormat", SelectedCount, _rows.Count].Value);
        builder.OpenElement(440, "div");
        builder.AddAttribute(441, "class", "selection-actions");
        RenderButton(builder, 450, L["Ingest_SelectAll"].Value, Click(SelectAll), ButtonVariant.Outline);
        RenderButton(builder, 460, L["Ingest_SelectNone"].Value, Click(SelectNone), ButtonVariant.Outline);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(470, "table");
        builder.AddAttribute(471, "class", "inventory-table");
        builder.OpenElement(472, "thead");
        builder.OpenElement(473, "tr");
        foreach (string column in ReviewColumns)
        {
            builder.OpenElement(474, "th");
            builder.AddAttribute(475, "scope", "col");
            builder.AddContent(476, L[column].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(480, "tbody");
        // An indexed loop gives each checkbox a distinct id from the row position; each lambda
        // captures row, a fresh local per iteration.
        for (int index = 0; index < _rows.Count; index++)
        {
            CandidateRow row = _rows[index];
            builder.OpenElement(481, "tr");

            builder.OpenElement(482, "td");
            RenderCheckbox(builder, 483, $"inventory-include-{index}", row.Include, value => row.Include = value, () => row.Include);
            builder.CloseElement();

            RenderText(builder, 490, "td", "inventory-folder", row.Candidate.FolderPath);

            builder.OpenElement(500, "td");
            builder.OpenComponent<BbInput>(501);
            builder.AddComponentParameter(502, "Value", row.Title);
            // Edits write straight into the row object, so they last until the rows are cleared by
            // Restart or a new discovery.
            builder.AddComponentParameter(503, "ValueChanged", EventCallback.Factory.Create<string>(this, value => row.Title = value));
            builder.AddComponentParameter(504, "ValueExpression", (Expression<Func<string>>)(() => row.Title));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(510, "td");
            // Both selects share option lists built before discovery; the placeholder is the same
            // text as each list's null entry.
            RenderSelect(builder, 511, _clientOptions, L["Option_NoClient"].Value, row.ClientId,
                EventCallback.Factory.Create<Guid?>(this, value => row.ClientId = value), () => row.ClientId);
            builder.CloseElement();

            builder.OpenElement(520, "td");
            RenderSelect(builder, 521, _projectOptions, L["Option_NoProject"].Value, row.ProjectId,
                EventCallback.Factory.Create<Guid?>(this, value => row.ProjectId = value), () => row.ProjectId);
            builder.CloseElement();

            builder.OpenElement(530, "td");
            RenderText(builder, 531, "div", null,
                L["Inventory_ContentFormat", row.Candidate.MediaFileCount, ByteSize.Format(row.Candidate.TotalBytes)].Value);
            if (PeriodLabel(row.Candidate) is { } period)
                RenderText(builder, 540, "div", "inventory-period", period);
            // Not-local files count toward the plan total and the runner's file count, but are
            // only flagged here.
            if (row.Candidate.NotLocalCount > 0)
                RenderText(builder, 550, "div", "inventory-warning", L["Inventory_NotLocalFormat", row.Candidate.NotLocalCount].Value);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Unreadable paths are reported only as a count.
        if (_unreadable.Count > 0)
            RenderText(builder, 560, "p", "form-hint", L["Ingest_UnreadableFormat", _unreadable.Count].Value);

        builder.OpenElement(570, "div");
        builder.AddAttribute(571, "class", "inventory-plan");
        // Uses SelectedFiles and SelectedBytes, so moved and copied rows both count.
        RenderText(builder, 572, "div", "inventory-plan-figure",
            L["Inventory_PlanFormat", SelectedFiles, ByteSize.Format(SelectedBytes)].Value);
        // Drawn only when free space was read. Its style turns to a warning when the headroom is
        // not met, even with a positive figure: 10 GiB free and 9.5 GiB incoming shows 0.5 GiB
        // left, as a warning.
        if (FreeAfterBytes is { } freeAfter)
            RenderText(builder, 580, "div", FitsInLibrary ? "form-hint" : "inventory-warning",
                L["Inventory_FreeAfterFormat", ByteSize.Format(freeAfter)].Value);
        if (!FitsInLibrary)
            RenderText(builder, 590, "div", "inventory-warning", L["Inventory_NotEnoughSpace"].Value);
        RenderText(builder, 600, "p", "form-hint", L["Inventory_XmpHint"].Value);
        RenderText(builder, 610, "p", "form-hint", L["Inventory_MoveHint"].Value);
        if (_rendersLooks)
            RenderText(builder, 620, "p", "form-hint", L["Inventory_LooksHint"].Value);
        RenderText(builder, 630, "p", "form-hint", L["Inventory_DuplicateHint"].Value);

        builder.OpenElement(640, "div");
        builder.AddAttribute(641, "class", "form-field-inline");
        // Toggles the flag TryStart receives; the follow-up hint appears only while analysis is
        // off.
        RenderCheckbox(builder, 642, "inventory-analysis", _queueAnalysis, value => _queueAnalysis = value, () => _queueAnalysis);
        builder.OpenComponent<BbLabel>(650);
        builder.AddComponentParameter(651, "For", "inventory-analysis");
        builder.AddComponentParameter(652, "ChildContent", (RenderFragment)(label => label.AddContent(0, L["Inventory_QueueAnalysis"].Value)));
        builder.CloseComponent();
        builder.CloseElement();
        if (!_queueAnalysis)
            RenderText(builder, 660, "p", "form-hint", L["Inventory_QueueAnalysisHint"].Value);
        builder.CloseElement();

        builder.OpenElement(670, "div");
        builder.AddAttribute(671, "class", "inventory-actions");
        // Disabled by the same CanStart that Start rechecks.
        RenderButton(builder, 672, L["Inventory_Start"].Value, Click(Start), disabled: !CanStart);
        // Discards the review and roots through Restart; nothing has reached the runner yet.
        RenderButton(builder, 680, L["Action_Cancel"].Value, Click(Restart), ButtonVariant.Outline);
        builder.CloseElement();
    }

    private void RenderImporting(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbCard>(700);
        builder.AddComponentParameter(701, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<BbCardContent>(0);
            card.AddComponentParameter(1, "ChildContent", (RenderFragment)(content =>
            {
                // No progress block is drawn until the runner reports a folder title. The cancel
                // button is always shown.
                if (Progress is { FolderTitle: { } title } progress)
                {
                    RenderText(content, 0, "p", null,
                        L["Inventory_ProgressFormat", progress.FoldersDone + 1, progress.FoldersTotal, title].Value);
                    content.OpenComponent<ProgressBar>(10);
                    // A percentage from ProgressPercent against a fixed total of 100, so the bar
                    // mixes file and folder progress on one scale.
                    content.AddComponentParameter(11, "Done", (long)ProgressPercent(progress));
                    content.AddComponentParameter(12, "Total", 100L);
                    content.AddComponentParameter(13, "Label", L["Inventory_ProgressLabel"].Value);
                    content.CloseComponent();
                    // The file line appears only once the runner reports a file total.
                    if (progress.FilesTotal > 0)
                        RenderText(content, 20, "p", "form-hint", L["Inventory_FilesFormat", progress.FilesDone, progress.FilesTotal].Value);
                    if (progress.File?.CurrentFileName is { } fileName)
                        RenderText(content, 30, "p", "form-hint", fileName);
                }

                content.OpenElement(40, "div");
                content.AddAttribute(41, "class", "inventory-actions");
                // Calls Stop, which only asks the runner to cancel; the page waits for the
                // runner's change notice to show the summary.
                RenderButton(content, 50, L["Inventory_Cancel"].Value, Click(Stop), ButtonVariant.Outline);
                content.CloseElement();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderSummary(RenderTreeBuilder builder, InventoryImportResult result)
    {
        builder.OpenComponent<BbCard>(800);
        builder.AddComponentParameter(801, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<BbCardContent>(0);
            card.AddComponentParameter(1, "ChildContent", (RenderFragment)(content =>
            {
                // Totals come straight from the runner's result.
                RenderText(content, 0, "p", null, L["Inventory_DoneFormat", result.ShootingCount, result.ImportedCount].Value);
                if (result.Cancelled)
                    RenderText(content, 10, "p", "form-hint", L["Inventory_CancelledHint"].Value);
                if (result.FailedCount > 0)
                    RenderText(content, 20, "p", "inventory-warning", L["Inventory_FailedFormat", result.FailedCount].Value);
                if (result.ReturningCount > 0)
                    RenderText(content, 30, "p", "form-hint", L["Inventory_ReturningFormat", result.ReturningCount].Value);

                content.OpenElement(40, "ul");
                content.AddAttribute(41, "class", "inventory-summary");
                foreach (InventoryImportFolderResult folder in result.Folders)
                {
                    content.OpenElement(42, "li");
                    // Each folder result falls into one of three cases: an error, no shooting
                    // created (shown as skipped), or a shooting with its imported count and any
                    // per-folder failures.
                    if (folder.Error is { } error)
                    {
                        RenderText(content, 50, "span", "inventory-warning",
                            L["Inventory_FolderFailedFormat", FolderLabel(folder), error].Value);
                    }
                    else if (folder.ShootingId is null)
                    {
                        RenderText(content, 60, "span", "form-hint", L["Inventory_SkippedFormat", FolderLabel(folder)].Value);
                    }
                    else
                    {
                        content.OpenElement(70, "span");
                        content.AddContent(71, L["Inventory_FolderDoneFormat", FolderLabel(folder), folder.ImportedCount].Value);
                        if (folder.FailedCount > 0)
                            RenderText(content, 72, "span", "inventory-warning",
                                L["Inventory_FolderFailedCountFormat", folder.FailedCount].Value);
                        content.CloseElement();
                    }
                    content.CloseElement();
                }
                content.CloseElement();

                content.OpenElement(80, "div");
                content.AddAttribute(81, "class", "inventory-actions");
                // Restart touches only page state, so the runner's last result stays in place.
                RenderButton(content, 90, L["Inventory_Again"].Value, Click(Restart));
                content.CloseElement();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Two overloads let both sync and async handlers bind. Passing this as receiver makes Blazor
    /// re-render the page once the handler completes.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Action action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);
    private EventCallback<MouseEventArgs> Click(Func<Task> action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);

    /// <summary>
    /// Uses sequence, +1 and +2, so calls within one parent sit at least three apart; a null class
    /// adds no attribute.
    /// </summary>
    private static void RenderText(RenderTreeBuilder builder, int sequence, string element, string? cssClass, string? text)
    {
        builder.OpenElement(sequence, element);
        if (cssClass is not null)
            builder.AddAttribute(sequence + 1, "class", cssClass);
        builder.AddContent(sequence + 2, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence through sequence + 2.
    /// </summary>
    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenComponent<LucideIcon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequence through sequence + 4, which is why button calls are spaced ten apart. A null
    /// variant or disabled flag leaves the parameter unset, so the button keeps its own default.
    /// </summary>
    private static void RenderButton(RenderTreeBuilder builder, int sequence, string text, EventCallback<MouseEventArgs> onClick,
        ButtonVariant? variant = null, bool? disabled = null)
    {
        builder.OpenComponent<BbButton>(sequence);
        if (variant is { } buttonVariant)
            builder.AddComponentParameter(sequence + 1, "Variant", buttonVariant);
        builder.AddComponentParameter(sequence + 2, "OnClick", onClick);
        if (disabled is { } isDisabled)
            builder.AddComponentParameter(sequence + 3, "Disabled", isDisabled);
        builder.AddComponentParameter(sequence + 4, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Not static because the change callback uses this as receiver; uses sequence through sequence
    /// + 4.
    /// </summary>
    private void RenderCheckbox(RenderTreeBuilder builder, int sequence, string id, bool value, Action<bool> changed,
        Expression<Func<bool>> expression)
    {
        builder.OpenComponent<BbCheckbox>(sequence);
        builder.AddComponentParameter(sequence + 1, "Id", id);
        builder.AddComponentParameter(sequence + 2, "Checked", value);
        builder.AddComponentParameter(sequence + 3, "CheckedChanged", EventCallback.Factory.Create<bool>(this, changed));
        builder.AddComponentParameter(sequence + 4, "CheckedExpression", expression);
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequence through sequence + 5; callers pass the value, the callback and the expression
    /// of the same row field.
    /// </summary>
    private static void RenderSelect(RenderTreeBuilder builder, int sequence, IReadOnlyList<SelectOption<Guid?>> options,
        string placeholder, Guid? value, EventCallback<Guid?> valueChanged, Expression<Func<Guid?>> valueExpression)
    {
        builder.OpenComponent<BbFormFieldSelect<Guid?>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Options", options);
        builder.AddComponentParameter(sequence + 2, "Placeholder", placeholder);
        builder.AddComponentParameter(sequence + 3, "Value", value);
        builder.AddComponentParameter(sequence + 4, "ValueChanged", valueChanged);
        builder.AddComponentParameter(sequence + 5, "ValueExpression", valueExpression);
        builder.CloseComponent();
    }

    #endregion

    /// <summary>
    /// Editable state for one candidate: it starts included, with the suggested title and no client
    /// or project. OnLibraryVolume is fixed when DiscoverAsync builds the row.
    /// </summary>
    internal sealed class CandidateRow
    {
        public CandidateRow(InventoryCandidate candidate)
        {
            Candidate = candidate;
            Include = true;
            Title = candidate.SuggestedTitle;
        }

        public InventoryCandidate Candidate { get; }
        public bool Include { get; set; }
        public string Title { get; set; }
        public Guid? ClientId { get; set; }
        public Guid? ProjectId { get; set; }
        public bool OnLibraryVolume { get; init; }
    }
}

/*
 * Blazor page at /shootings that lists shootings in a virtualized grid with filters, an inline
 * create and edit card, and per-row open, edit and delete actions. On initialization it subscribes
 * to catalogue change notifications, builds the backup filter choices, seeds the one-place filter
 * from the singlePlace query value, and loads project and client options, place names and the
 * filtered list side by side. ApplyFiltersAsync is the one refresh path. It queries shootings by
 * client and date range, loads backup states and copy places, then narrows the list in memory by
 * backup state, one-place and due filters. Saving, deleting, every filter change and
 * shootings-area notifications all end in that refresh. The render tree is built by hand, so each
 * helper takes a base sequence number and uses fixed offsets from it.
 */
using System.Globalization;
using System.Linq.Expressions;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using BlazorBlueprint.Primitives;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest.Folders;
using ZalviRel.Core.Models.Hosts;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Repositories.Hosts;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages.Library;

/// <summary>
/// Product side Shootings — the unit of delivery. The "add" form carries a title
/// and the optional project/client/date/location context.
/// </summary>
[Route("/shootings")]
public partial class Shootings : ComponentBase, IDisposable
{
    /// <summary>
    /// Read only in OnInitializedAsync, where it seeds _filterSinglePlace. After that the checkbox
    /// alone drives the filter, so a later change of the query value on the same component instance
    /// is not picked up.
    /// </summary>
    [SupplyParameterFromQuery(Name = "singlePlace")] public bool SinglePlace { get; set; }

    [Inject] private IShootingRepository Repository { get; set; } = null!;
    [Inject] private IProjectRepository ProjectRepository { get; set; } = null!;
    [Inject] private IClientRepository ClientRepository { get; set; } = null!;
    [Inject] private IAssetRepository AssetRepository { get; set; } = null!;
    [Inject] private IArchiveTargetRepository ArchiveTargets { get; set; } = null!;
    [Inject] private IHostInventoryRepository HostInventory { get; set; } = null!;
    [Inject] private DialogService Dialogs { get; set; } = null!;
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private IShootingFolderService Folders { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ICatalogNotifier Notifier { get; set; } = null!;
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;

    /// <summary>
    /// The rows the grid shows, after both the repository query and the in-memory backup, one-place
    /// and due filters. ApplyFiltersAsync replaces it whole on each call rather than editing it.
    /// </summary>
    private IReadOnlyList<Shooting> _shootings = [];
    /// <summary>
    /// Backup state per shooting id, loaded without the client and date filters. An id missing from
    /// the map reads as the enum's default value wherever GetValueOrDefault is used on it.
    /// </summary>
    private IReadOnlyDictionary<Guid, ShootingBackupState> _backupStates =
        new Dictionary<Guid, ShootingBackupState>();
    /// <summary>
    /// Copy places per shooting id, also loaded without the list filters. CopyPlaces turns a
    /// missing entry into an empty list.
    /// </summary>
    private IReadOnlyDictionary<Guid, IReadOnlyList<CopyPlaceSummary>> _copyPlaces =
        new Dictionary<Guid, IReadOnlyList<CopyPlaceSummary>>();
    /// <summary>
    /// Display names for archive targets and hosts, keyed by the ids that copy places carry as
    /// TargetId. Filled once during initialization and only read afterwards.
    /// </summary>
    private readonly Dictionary<Guid, string> _placeNames = [];
    /// <summary>
    /// Last-seen time per archive target, used only for the archive-drive caveat. Hosts get no
    /// entry here.
    /// </summary>
    private readonly Dictionary<Guid, DateTime> _driveLastSeen = [];
    private IReadOnlyList<SelectOption<Guid?>> _projectOptions = [];
    private IReadOnlyList<SelectOption<Guid?>> _clientOptions = [];
    /// <summary>
    /// Client choices for the filter bar, headed by an "all clients" entry with a null value. It is
    /// kept apart from _clientOptions, whose null entry means that the shooting itself has no
    /// client.
    /// </summary>
    private IReadOnlyList<SelectOption<Guid?>> _filterClientOptions = [];
    private IReadOnlyList<SelectOption<ShootingBackupState?>> _filterBackupOptions = [];
    /// <summary>
    /// The shooting being created or edited. While it is non-null the editor card is shown and
    /// catalogue notifications are ignored. For edits it holds a copy from EditCopy, never the
    /// listed instance.
    /// </summary>
    private Shooting? _editing;
    /// <summary>
    /// Chooses between AddAsync and UpdateAsync in SaveAsync, and sets the card title.
    /// </summary>
    private bool _isNew;
    private Guid? _filterClientId;
    private ShootingBackupState? _filterBackup;
    private DateTime? _filterFrom;
    private DateTime? _filterTo;
    private bool _filterDueOnly;
    private bool _filterSinglePlace;

    /// <summary>
    /// Decides whether the reset button is rendered. It checks the same six fields that
    /// ResetFiltersAsync clears.
    /// </summary>
    private bool HasActiveFilter => _filterClientId is not null || _filterBackup is not null
        || _filterFrom is not null || _filterTo is not null || _filterDueOnly || _filterSinglePlace;

    /// <summary>
    /// Whitespace-only titles count as empty. A title of "  " therefore keeps the save button
    /// disabled, and SaveAsync returns without writing anything.
    /// </summary>
    private bool CanSave => !string.IsNullOrWhiteSpace(_editing?.Title);

    /// <summary>
    /// Relative path that NavigationManager resolves against the app's base URI. The title link and
    /// the eye icon in the grid point to the same path.
    /// </summary>
    private void OpenDetail(Shooting shooting) =>
        Navigation.NavigateTo($"shootings/{shooting.Id}");

    /// <summary>The backup states the list can be filtered by; a shooting without assets has none.</summary>
    private static readonly ShootingBackupState[] FilterableBackupStates =
        [ShootingBackupState.NeverBackedUp, ShootingBackupState.Pending, ShootingBackupState.BackedUp];

    /// <summary>
    /// The handler is attached before the loads start, so a change raised while they run still
    /// triggers a refresh. Dispose removes it again.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Notifier.Changed += OnCatalogChanged;

        // The first option, with a null value, clears the backup filter. The rest come from
        // FilterableBackupStates, so NoAssets cannot be chosen. Each label key is built from the
        // enum name, for example Backup_State_Pending.
        _filterBackupOptions =
        [
            new SelectOption<ShootingBackupState?>(null, L["Filter_AllBackups"]),
            .. FilterableBackupStates.Select(state =>
                new SelectOption<ShootingBackupState?>(state, L[$"Backup_State_{state}"])),
        ];
        _filterSinglePlace = SinglePlace;

        // The three loads run at the same time and write separate fields, so the order in which
        // they finish does not matter. A failure in any of them propagates out of initialization.
        await Task.WhenAll(LoadOptionsAsync(), LoadPlaceNamesAsync(), ApplyFiltersAsync());
    }

    private async Task LoadPlaceNamesAsync()
    {
        // Resolved once rather than per badge: archive targets and known hosts.
        foreach (var target in await ArchiveTargets.GetAllAsync())
        {
            _placeNames[target.Id] = target.Name;
            _driveLastSeen[target.Id] = target.LastSeenAt;
        }

        // Hosts are written after archive targets, so when an id appears in both lists the host's
        // name is the one shown. The second item of each inventory tuple is not needed here.
        foreach (var (host, _) in await HostInventory.GetHostsAsync())
        {
            _placeNames[host.Id] = host.Name;
        }
    }

    private async Task LoadOptionsAsync()
    {
        // Both queries start before either is awaited, so they run side by side. The later awaits
        // on tasks that have already finished only unwrap the results.
        var projectsTask = ProjectRepository.GetAllAsync();
        var clientsTask = ClientRepository.GetAllAsync();
        await Task.WhenAll(projectsTask, clientsTask);

        _projectOptions = ProjectOptions(await projectsTask, L);

        // The same client list feeds two lists: the editor options, whose null entry means "no
        // client", and the filter options, whose null entry means "all clients".
        var clients = await clientsTask;
        _clientOptions = ClientOptions(clients, L);
        _filterClientOptions =
        [
            new SelectOption<Guid?>(null, L["Filter_AllClients"]),
            .. clients.Select(client => new SelectOption<Guid?>(client.Id, client.Name)),
        ];
    }

    /// <summary>
    /// The leading null entry lets the editor clear a shooting's project. Its label is the same
    /// text the editor passes to the select as placeholder.
    /// </summary>
    internal static IReadOnlyList<SelectOption<Guid?>> ProjectOptions(
        IEnumerable<Project> projects, IStringLocalizer<Strings> localizer) =>
    [
        new SelectOption<Guid?>(null, localizer["Option_NoProject"]),
        .. projects.Select(project => new SelectOption<Guid?>(project.Id, project.Title)),
    ];

    /// <summary>
    /// Same shape as ProjectOptions, built from client names. A null choice leaves the shooting
    /// without its own client, and the grid then falls back to the project's client.
    /// </summary>
    internal static IReadOnlyList<SelectOption<Guid?>> ClientOptions(
        IEnumerable<Client> clients, IStringLocalizer<Strings> localizer) =>
    [
        new SelectOption<Guid?>(null, localizer["Option_NoClient"]),
        .. clients.Select(client => new SelectOption<Guid?>(client.Id, client.Name)),
    ];

    /// <summary>
    /// Client and date range go to the repository query. The remaining filters run in memory in a
    /// fixed order, backup state, then one place, then due, and each one narrows the result of the
    /// one before.
    /// </summary>
    private async Task ApplyFiltersAsync()
    {
        // The second criterion is always passed as null, so only the client and the date bounds
        // are sent to the repository.
        var shootingsTask = Repository.QueryAsync(_filterClientId, null, _filterFrom, _filterTo);
        var statesTask = Repository.QueryBackupStatesAsync();
        var placesTask = Repository.QueryCopyPlacesAsync();
        // Task.WhenAll faults if any of the three queries fails, and that exception propagates to
        // whichever handler triggered the refresh.
        await Task.WhenAll(shootingsTask, statesTask, placesTask);

        var shootings = await shootingsTask;

        // Computed for every loaded shooting regardless of the server filters.
        _backupStates = await statesTask;
        _copyPlaces = await placesTask;

        // With no backup filter the repository's list is used as it stands. With one, a shooting
        // missing from the state map compares as the enum's default value and matches only if that
        // default is the chosen state.
        _shootings = _filterBackup is { } backup
            ? [.. shootings.Where(shooting =>
                _backupStates.GetValueOrDefault(shooting.Id) == backup)]
            : shootings;

        // The one-place view: shootings fully copied to exactly one place. A
        // partial copy is not counted as a place.
        if (_filterSinglePlace)
        {
            // Example: copies [complete drive, partial bucket] give a count of 1, and the shooting
            // stays. Copies [complete drive, complete bucket] give 2, and no copies give 0; both
            // of those are dropped.
            _shootings = [.. _shootings.Where(shooting => FullCopyCount(shooting.Id) == 1)];
        }

        // A derived view, not a stored filter — due is nullable and computed from
        // both dates, so it lives here rather than in the repository query.
        if (_filterDueOnly)
        {
            // The DueDate ordering replaces the repository's order, and only when this filter is
            // on. Every row kept here has a due date, so none of them sorts as null.
            _shootings = [.. _shootings
                .Where(shooting => IsDue(shooting.DueDate, shooting.DeliveredAt))
                .OrderBy(shooting => shooting.DueDate)];
        }
    }

    /// <summary>
    /// Clears exactly the fields HasActiveFilter checks, then reloads once. The singlePlace query
    /// value is not read again, so after a reset the one-place filter stays off even if the URL
    /// still carries it.
    /// </summary>
    private async Task ResetFiltersAsync()
    {
        _filterClientId = null;
        _filterBackup = null;
        _filterFrom = null;
        _filterTo = null;
        _filterDueOnly = false;
        _filterSinglePlace = false;
        await ApplyFiltersAsync();
    }

    /// <summary>
    /// Used for instants such as last-seen and last drive backup. The value is converted to local
    /// time before the short date is printed, so a late-evening UTC time can show as the next day
    /// east of UTC.
    /// </summary>
    private static string DateLabel(DateTime utc) =>
        utc.ToLocalTime().ToString("d", CultureInfo.CurrentCulture);

    // Date-only fields are formatted as the date they meant rather than shifted
    // to local time.
    private static string DayLabel(DateTime date) =>
        date.ToString("d", CultureInfo.CurrentCulture);

    /// <summary>
    /// Missing entries become an empty list, so callers can count and loop over the result without
    /// checking for null.
    /// </summary>
    private IReadOnlyList<CopyPlaceSummary> CopyPlaces(Guid shootingId) =>
        _copyPlaces.GetValueOrDefault(shootingId) ?? [];

    /// <summary>
    /// Only complete copies are counted. Partial copies still appear in the copies column, but they
    /// never make a shooting pass the one-place filter.
    /// </summary>
    private int FullCopyCount(Guid shootingId) => CopyPlaces(shootingId).Count(place => place.IsComplete);

    /// <summary>
    /// Bucket and Google Drive copies show fixed labels. Every other kind is looked up by TargetId
    /// in _placeNames. An unknown id falls back to the first eight characters of the Guid's default
    /// string form, which are the hex digits before the first hyphen.
    /// </summary>
    private string PlaceName(CopyPlaceSummary place) => place.Kind switch
    {
        AssetCopyKind.Bucket => L["Copies_CloudStorage"],
        AssetCopyKind.GoogleDrive => L["Drive_CardTitle"],
        _ => _placeNames.GetValueOrDefault(place.TargetId) ?? place.TargetId.ToString()[..8],
    };

    /// <summary>
    /// Yields zero or more notes in a fixed order: partial, unverified, last seen, out of reach.
    /// The copies column joins them with " · " and leaves out the hint span when none apply.
    /// </summary>
    private IEnumerable<string> PlaceCaveats(CopyPlaceSummary place)
    {
        if (!place.IsComplete)
        {
            // Shows the present count against the total. For example, 7 assets with 3 missing
            // gives the format arguments 7 and 10.
            yield return L["Copies_PartialFormat", place.Assets, place.Assets + place.Missing].Value;
        }

        if (place.Unverified > 0)
        {
            yield return L["Copies_UnverifiedFormat", place.Unverified].Value;
        }

        // Only archive targets have last-seen times, so an archive-drive copy whose id is not
        // among the loaded targets gets no last-seen note.
        if (place.Kind == AssetCopyKind.ArchiveDrive && _driveLastSeen.TryGetValue(place.TargetId, out var seen))
        {
            yield return L["Archive_LastSeenFormat", DateLabel(seen)].Value;
        }

        // A library copy recorded under any installation id other than this one's is flagged as
        // out of reach from here.
        if (place.Kind == AssetCopyKind.Library && place.TargetId != HostIdentity.InstallationId)
        {
            yield return L["Copies_OutOfReach"].Value;
        }
    }

    // Due: a due date is set and nothing has been delivered yet.
    internal static bool IsDue(DateTime? dueDate, DateTime? deliveredAt) =>
        dueDate is not null && deliveredAt is null;

    /// <summary>
    /// Compares calendar dates only, so a shooting due today is not overdue but one due yesterday
    /// is. Any delivery date clears the flag, even one later than the due date. The caller supplies
    /// today; the grid passes local DateTime.Today.
    /// </summary>
    internal static bool IsOverdue(DateTime? dueDate, DateTime? deliveredAt, DateTime today) =>
        deliveredAt is null && dueDate is not null && dueDate.Value.Date < today.Date;

    // The shooting's own client wins; a shooting without one falls back to its
    // project's client.
    private static string? EffectiveClientName(Shooting shooting) =>
        shooting.Client?.Name ?? shooting.Project?.Client?.Name;

    /// <summary>
    /// Starts with an empty title, so saving stays disabled until a title is typed. Every other
    /// field starts at its default value.
    /// </summary>
    private void BeginCreate()
    {
        _isNew = true;
        _editing = new Shooting { Title = string.Empty };
    }

    private void BeginEdit(Shooting shooting)
    {
        _isNew = false;
        // EditCopy copies the scalar fields and the concurrency token, but not navigation
        // properties such as Project and Client. The editor binds only ProjectId and ClientId, so
        // the copy carries what it needs.
        _editing = EditCopy(shooting);
    }

    // Edits work on a copy, so the listed instance stays unchanged until saved.
    internal static Shooting EditCopy(Shooting shooting) => new()
    {
        Id = shooting.Id,
        Title = shooting.Title,
        Description = shooting.Description,
        Location = shooting.Location,
        ProductionDate = shooting.ProductionDate,
        DueDate = shooting.DueDate,
        DeliveredAt = shooting.DeliveredAt,
        ProjectId = shooting.ProjectId,
        ClientId = shooting.ClientId,
        Kind = shooting.Kind,
        Created = shooting.Created,
        LastModified = shooting.LastModified,
        ConcurrencyToken = shooting.ConcurrencyToken,
    };

    /// <summary>
    /// Drops the copy. The listed instance was never touched, so nothing needs to be reverted.
    /// </summary>
    private void CancelEdit() => _editing = null;

    private bool _saving;

    /// <summary>
    /// The flag is set before the null and title checks, so every return path goes through finally.
    /// That clears the flag even when the repository throws. While the flag is set, the save button
    /// is also disabled.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_saving)
        {
            return; // a second click must not post the same edit twice
        }
        _saving = true;
        try
        {
            if (_editing is null || !CanSave)
            {
                return;
            }

            // New shootings are added directly, with no folder step. Only updates of existing
            // shootings go through the concurrency helper and the folder move.
            if (_isNew)
            {
                await Repository.AddAsync(_editing);
            }
            else
            {
                // Read before the update so that the folder move uses the id of the shooting that
                // was just saved.
                var shootingId = _editing.Id;
                // The folder step runs only when TrySaveAsync returns true. The folder result is
                // passed to ShootingFolderFeedback.Report to be shown as a toast.
                if (await ConcurrencyFeedback.TrySaveAsync(() => Repository.UpdateAsync(_editing), Toasts,
                    L["Concurrency_ConflictMessage"], L["Concurrency_ConflictTitle"]))
                {
                    // The retitle is saved already; the folder follows it and a
                    // refusal is reported here.
                    ShootingFolderFeedback.Report(Toasts, L,
                        await Folders.MoveToCurrentNameAsync(shootingId));
                }
            }

            // Reached whether or not an update went through: the editor closes, then the options
            // and the list reload one after the other.
            _editing = null;
            await LoadOptionsAsync();
            await ApplyFiltersAsync();
        }
        finally
        {
            _saving = false;
        }
    }

    // The confirmation names how many assets leave the index with the shooting.
    internal static string DeleteConfirmationKey(int assetCount) => assetCount switch
    {
        0 => "Confirm_DeleteText",
        1 => "Shootings_ConfirmDeleteOneAsset",
        _ => "Shootings_ConfirmDeleteAssetsFormat",
    };

    private async Task DeleteAsync(Shooting shooting)
    {
        // Trashed assets are left out, so the dialog counts only assets that are still in the
        // index.
        var assetCount = await AssetRepository.CountAsync(
            new AssetQuery { ShootingId = shooting.Id, ExcludeTrashed = true });
        // The key depends on the count: 0 gives the generic text, 1 the singular text, and
        // anything higher the plural format. For example, 5 selects
        // Shootings_ConfirmDeleteAssetsFormat, filled with 5.
        var result = await Dialogs.ConfirmAsync(
            L["Confirm_DeleteTitle", shooting.Title],
            L[DeleteConfirmationKey(assetCount), assetCount],
            new ConfirmDialogOptions
            {
                Destructive = true,
                ConfirmText = L["Action_Delete"],
                CancelText = L["Action_Cancel"],
            });

        // A cancelled dialog leaves the list as it is, with no reload.
        if (!result.Confirmed)
        {
            return;
        }

        // Only the list is refreshed after a delete; the project and client options are not
        // reloaded here.
        await Repository.DeleteAsync(shooting.Id);
        await ApplyFiltersAsync();
    }

    // Shooting changes refresh the list, but not while a shooting is being edited.
    private void OnCatalogChanged(CatalogArea area)
    {
        // While the editor is open, catalogue changes are ignored, so a reload does not refresh
        // the list under an edit in progress. Changes to areas other than the shootings are ignored
        // too.
        if (area == CatalogArea.Shootings && _editing is null)
        {
            // InvokeAsync runs the reload on the component's dispatcher, which is needed when the
            // event arrives from another thread. StateHasChanged is called because no UI event
            // triggers a render on this path. The returned task is discarded, so the handler
            // returns at once.
            _ = InvokeAsync(async () =>
            {
                await ApplyFiltersAsync();
                StateHasChanged();
            });
        }
    }

    /// <summary>
    /// Detaches the handler so that the notifier stops calling into this page once it is gone.
    /// </summary>
    public void Dispose() => Notifier.Changed -= OnCatalogChanged;

    /// <summary>
    /// Sequence numbers are literals and must stay unique within each builder scope. Helpers take a
    /// base number and use fixed offsets from it, so callers leave gaps. For example, RenderLabel
    /// at 28 uses up to 31, and the next input starts at 33.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The browser title nests the localized nav label inside the shared PageTitle_Format
        // string.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(2, L["PageTitle_Format", L["Nav_Shootings"].Value].Value)));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "admin-page");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "page-header");
        builder.OpenElement(8, "h1");
        builder.AddContent(9, L["Nav_Shootings"].Value);
        builder.CloseElement();
        builder.OpenComponent<BbButton>(11);
        builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginCreate));
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(content =>
            content.AddContent(14, L["Shootings_New"].Value)));
        builder.CloseComponent();
        builder.CloseElement();

        // The editor card appears above the filters only while a shooting is being created or
        // edited. Cancelling or saving clears _editing, and the card goes away.
        if (_editing is not null)
        {
            builder.OpenComponent<BbCard>(15);
            builder.AddComponentParameter(16, "Class", "mt-6 max-w-xl");
            builder.AddAttribute(17, "ChildContent", (RenderFragment)RenderEditor);
            builder.CloseComponent();
        }

        // The filters and the grid are rendered whether or not the editor is open.
        RenderFilters(builder);
        RenderGrid(builder);

        builder.CloseElement();
    }

    private void RenderEditor(RenderTreeBuilder card)
    {
        card.OpenComponent<BbCardHeader>(18);
        card.AddAttribute(19, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<BbCardTitle>(20);
            header.AddAttribute(21, "ChildContent", (RenderFragment)(title =>
                title.AddContent(22, _isNew ? L["Shootings_New"].Value : L["Action_Edit"].Value)));
            header.CloseComponent();
        }));
        card.CloseComponent();

        card.OpenComponent<BbCardContent>(24);
        card.AddAttribute(25, "ChildContent", (RenderFragment)RenderEditorFields);
        card.CloseComponent();

        card.OpenComponent<BbCardFooter>(131);
        card.AddComponentParameter(132, "Class", "flex items-center gap-2");
        card.AddAttribute(133, "ChildContent", (RenderFragment)(footer =>
        {
            footer.OpenComponent<BbButton>(134);
            // The callback is created with this as receiver, so the page re-renders after
            // SaveAsync completes.
            footer.AddComponentParameter(135, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            // Disabled both for a blank title and while a save is in flight, which backs up the
            // _saving guard in SaveAsync.
            footer.AddComponentParameter(136, "Disabled", !CanSave || _saving);
            footer.AddAttribute(137, "ChildContent", (RenderFragment)(content =>
                content.AddContent(138, L["Action_Save"].Value)));
            footer.CloseComponent();

            footer.OpenComponent<BbButton>(140);
            footer.AddComponentParameter(141, "Variant", ButtonVariant.Outline);
            footer.AddComponentParameter(142, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
            footer.AddAttribute(143, "ChildContent", (RenderFragment)(content =>
                content.AddContent(144, L["Action_Cancel"].Value)));
            footer.CloseComponent();
        }));
        card.CloseComponent();
    }

    private void RenderEditorFields(RenderTreeBuilder fields)
    {
        fields.OpenElement(26, "div");
        fields.AddAttribute(27, "class", "form-field");
        RenderLabel(fields, 28, "shooting-title", "Field_Title");
        // _editing is non-null here because this fragment is only rendered while it is set. If the
        // input ever reports null, Title can become null, and CanSave treats that the same as an
        // empty title.
        RenderTextInput<BbInput>(fields, 33, "shooting-title", _editing!.Title,
            EventCallback.Factory.Create<string?>(this, value => _editing!.Title = value!),
            () => _editing!.Title);
        fields.CloseElement();

        fields.OpenElement(39, "div");
        fields.AddAttribute(40, "class", "form-field");
        RenderLabel(fields, 41, null, "Field_Project");
        // The placeholder matches the label of the null option, so an unset project reads the same
        // either way.
        RenderSelect(fields, 45, _projectOptions, L["Option_NoProject"].Value, _editing.ProjectId,
            EventCallback.Factory.Create<Guid?>(this, value => _editing!.ProjectId = value),
            () => _editing!.ProjectId);
        fields.CloseElement();

        fields.OpenElement(52, "div");
        fields.AddAttribute(53, "class", "form-field");
        RenderLabel(fields, 54, null, "Field_Client");
        RenderSelect(fields, 58, _clientOptions, L["Option_NoClient"].Value, _editing.ClientId,
            EventCallback.Factory.Create<Guid?>(this, value => _editing!.ClientId = value),
            () => _editing!.ClientId);
        fields.CloseElement();

        fields.OpenElement(65, "div");
        fields.AddAttribute(66, "class", "form-field");
        RenderLabel(fields, 67, "shooting-location", "Field_Location");
        RenderTextInput<BbInput>(fields, 72, "shooting-location", _editing.Location,
            EventCallback.Factory.Create<string?>(this, value => _editing!.Location = value),
            () => _editing!.Location);
        fields.CloseElement();

        fields.OpenElement(78, "div");
        fields.AddAttribute(79, "class", "form-field");
        RenderLabel(fields, 80, null, "Field_ProductionDate");
        RenderDatePicker(fields, 84, L["Field_PickDate"].Value, _editing.ProductionDate,
            EventCallback.Factory.Create<DateTime?>(this, value => _editing!.ProductionDate = value),
            () => _editing!.ProductionDate);
        fields.CloseElement();

        fields.OpenElement(90, "div");
        fields.AddAttribute(91, "class", "form-field");
        RenderLabel(fields, 92, null, "Field_DueDate");
        RenderDatePicker(fields, 96, L["Field_PickDate"].Value, _editing.DueDate,
            EventCallback.Factory.Create<DateTime?>(this, value => _editing!.DueDate = value),
            () => _editing!.DueDate);
        fields.CloseElement();

        fields.OpenElement(102, "div");
        fields.AddAttribute(103, "class", "form-field");
        RenderLabel(fields, 104, null, "Field_DeliveredAt");
        // Setting a delivery date is what removes a shooting from the due view and replaces its
        // due badge with a delivered one in the grid.
        RenderDatePicker(fields, 108, L["Field_PickDate"].Value, _editing.DeliveredAt,
            EventCallback.Factory.Create<DateTime?>(this, value => _editing!.DeliveredAt = value),
            () => _editing!.DeliveredAt);
        fields.OpenElement(114, "p");
        fields.AddAttribute(115, "class", "form-hint");
        fields.AddContent(116, L["Shootings_DeliveredHint"].Value);
        fields.CloseElement();
        fields.CloseElement();

        fields.OpenElement(118, "div");
        fields.AddAttribute(119, "class", "form-field");
        RenderLabel(fields, 120, "shooting-description", "Field_Description");
        RenderTextInput<BbTextarea>(fields, 125, "shooting-description", _editing.Description,
            EventCallback.Factory.Create<string?>(this, value => _editing!.Description = value),
            () => _editing!.Description);
        fields.CloseElement();
    }

    /// <summary>
    /// Uses sequence through sequence+3. The For link is added only when an id is given; the
    /// selects and date pickers get no id, so their labels have no For.
    /// </summary>
    private void RenderLabel(RenderTreeBuilder builder, int sequence, string? forId, string key)
    {
        builder.OpenComponent<BbLabel>(sequence);
        if (forId is not null)
        {
            builder.AddComponentParameter(sequence + 1, "For", forId);
        }
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(label =>
            label.AddContent(sequence + 3, L[key].Value)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequence through sequence+4. ValueExpression names the bound field, which Blazor form
    /// components expect alongside Value and ValueChanged.
    /// </summary>
    private static void RenderTextInput<TComponent>(RenderTreeBuilder builder, int sequence, string id,
        string? value, EventCallback<string?> valueChanged, Expression<Func<string?>> valueExpression)
        where TComponent : IComponent
    {
        builder.OpenComponent<TComponent>(sequence);
        builder.AddComponentParameter(sequence + 1, "Id", id);
        builder.AddComponentParameter(sequence + 2, "Value", value);
        builder.AddComponentParameter(sequence + 3, "ValueChanged", valueChanged);
        builder.AddComponentParameter(sequence + 4, "ValueExpression", valueExpression);
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequence through sequence+5. Being generic, it serves both the Guid? selects and the
    /// ShootingBackupState? filter.
    /// </summary>
    private static void RenderSelect<TValue>(RenderTreeBuilder builder, int sequence,
        IReadOnlyList<SelectOption<TValue>> options, string placeholder, TValue value,
        EventCallback<TValue> valueChanged, Expression<Func<TValue>> valueExpression)
    {
        builder.OpenComponent<BbFormFieldSelect<TValue>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Options", options);
        builder.AddComponentParameter(sequence + 2, "Placeholder", placeholder);
        builder.AddComponentParameter(sequence + 3, "Value", value);
        builder.AddComponentParameter(sequence + 4, "ValueChanged", valueChanged);
        builder.AddComponentParameter(sequence + 5, "ValueExpression", valueExpression);
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequence through sequence+4. Values pass through unchanged, so the editor's dates and
    /// the filter bounds hold whatever the picker reports.
    /// </summary>
    private static void RenderDatePicker(RenderTreeBuilder builder, int sequence, string placeholder,
        DateTime? value, EventCallback<DateTime?> valueChanged, Expression<Func<DateTime?>> valueExpression)
    {
        builder.OpenComponent<BbFormFieldDatePicker>(sequence);
        builder.AddComponentParameter(sequence + 1, "Placeholder", placeholder);
        builder.AddComponentParameter(sequence + 2, "Value", value);
        builder.AddComponentParameter(sequence + 3, "ValueChanged", valueChanged);
        builder.AddComponentParameter(sequence + 4, "ValueExpression", valueExpression);
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequence through sequence+7. Wrapping the checkbox and its text in a label element lets
    /// a click on the text toggle the box.
    /// </summary>
    private void RenderCheckbox(RenderTreeBuilder builder, int sequence, bool value,
        EventCallback<bool> valueChanged, Expression<Func<bool>> valueExpression, string key)
    {
        builder.OpenElement(sequence, "label");
        builder.AddAttribute(sequence + 1, "class", "facet-option");
        builder.OpenComponent<BbCheckbox>(sequence + 2);
        builder.AddComponentParameter(sequence + 3, "Checked", value);
        builder.AddComponentParameter(sequence + 4, "CheckedChanged", valueChanged);
        builder.AddComponentParameter(sequence + 5, "CheckedExpression", valueExpression);
        builder.CloseComponent();
        builder.OpenElement(sequence + 6, "span");
        builder.AddContent(sequence + 7, L[key].Value);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFilters(RenderTreeBuilder builder)
    {
        // Sequence bases are spaced to fit each helper's offsets: selects at 147 and 154, date
        // pickers at 161 and 167, checkboxes at 173 and 183, and the reset button at 192.
        builder.OpenElement(145, "div");
        builder.AddAttribute(146, "class", "filters mt-6");

        // Each control stores its new value, then calls ApplyFiltersAsync. Because the callback is
        // tied to this component, the page re-renders once the refresh completes.
        RenderSelect(builder, 147, _filterClientOptions, L["Filter_AllClients"].Value, _filterClientId,
            EventCallback.Factory.Create<Guid?>(this, async value =>
            {
                _filterClientId = value;
                await ApplyFiltersAsync();
            }),
            () => _filterClientId);

        RenderSelect(builder, 154, _filterBackupOptions, L["Filter_AllBackups"].Value, _filterBackup,
            EventCallback.Factory.Create<ShootingBackupState?>(this, async value =>
            {
                _filterBackup = value;
                await ApplyFiltersAsync();
            }),
            () => _filterBackup);

        RenderDatePicker(builder, 161, L["Filter_DateFrom"].Value, _filterFrom,
            EventCallback.Factory.Create<DateTime?>(this, async value =>
            {
                _filterFrom = value;
                await ApplyFiltersAsync();
            }),
            () => _filterFrom);

        RenderDatePicker(builder, 167, L["Filter_DateTo"].Value, _filterTo,
            EventCallback.Factory.Create<DateTime?>(this, async value =>
            {
                _filterTo = value;
                await ApplyFiltersAsync();
            }),
            () => _filterTo);

        RenderCheckbox(builder, 173, _filterDueOnly,
            EventCallback.Factory.Create<bool>(this, async value =>
            {
                _filterDueOnly = value;
                await ApplyFiltersAsync();
            }),
            () => _filterDueOnly, "Filter_DueOnly");

        RenderCheckbox(builder, 183, _filterSinglePlace,
            EventCallback.Factory.Create<bool>(this, async value =>
            {
                _filterSinglePlace = value;
                await ApplyFiltersAsync();
            }),
            () => _filterSinglePlace, "Filter_SinglePlace");

        // Shown only while some filter differs from its cleared value, including a one-place
        // filter seeded from the query value.
        if (HasActiveFilter)
        {
            builder.OpenComponent<BbButton>(192);
            builder.AddComponentParameter(193, "Variant", ButtonVariant.Ghost);
            builder.AddComponentParameter(194, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFiltersAsync));
            builder.AddAttribute(195, "ChildContent", (RenderFragment)(content =>
                content.AddContent(196, L["Filter_Reset"].Value)));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void RenderGrid(RenderTreeBuilder builder)
    {
        // Virtualize with ItemSize 50 lets the grid render only the rows in view. ItemKey ties
        // each row to its shooting's id, so rows keep their identity across reloads.
        builder.OpenComponent<BbDataGrid<Shooting>>(198);
        builder.AddComponentParameter(199, "Items", _shootings);
        builder.AddComponentParameter(200, "ItemKey", (Func<Shooting, object>)(s => s.Id));
        builder.AddComponentParameter(201, "Class", "mt-4 grid-fill");
        builder.AddComponentParameter(202, "TableClass", "grid-fill-table");
        builder.AddComponentParameter(203, "Virtualize", true);
        builder.AddComponentParameter(204, "ItemSize", 50);
        // A row click opens the shooting's detail page, the same target as the title link and the
        // eye icon.
        builder.AddComponentParameter(205, "OnRowClick", EventCallback.Factory.Create<Shooting>(this, OpenDetail));
        builder.AddComponentParameter(206, "EmptyTemplate", (RenderFragment)(empty =>
        {
            empty.OpenElement(207, "div");
            empty.AddAttribute(208, "class", "grid-empty");
            empty.AddContent(209, L["Grid_Empty"].Value);
            empty.CloseElement();
        }));
        builder.AddComponentParameter(210, "Columns", (RenderFragment)RenderColumns);
        builder.CloseComponent();
    }

    private void RenderColumns(RenderTreeBuilder columns)
    {
        columns.OpenComponent<BbDataGridPropertyColumn<Shooting, string>>(211);
        columns.AddComponentParameter(212, "Property", (Expression<Func<Shooting, string>>)(s => s.Title));
        columns.AddComponentParameter(213, "Title", L["Field_Title"].Value);
        columns.AddComponentParameter(214, "Sortable", true);
        // The title cell is a link to the detail page. Video shootings get an extra badge next to
        // the title.
        columns.AddComponentParameter(215, "CellTemplate", (RenderFragment<Shooting>)(shooting => cell =>
        {
            cell.OpenElement(216, "a");
            cell.AddAttribute(217, "class", "grid-link");
            cell.AddAttribute(218, "href", $"shootings/{shooting.Id}");
            cell.AddContent(219, shooting.Title);
            cell.CloseElement();
            if (shooting.Kind == ShootingKind.Video)
            {
                cell.OpenComponent<BbBadge>(220);
                cell.AddComponentParameter(221, "Variant", BadgeVariant.Secondary);
                cell.AddComponentParameter(222, "Class", "ml-2");
                cell.AddAttribute(223, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(224, L["Shooting_KindVideo"].Value)));
                cell.CloseComponent();
            }
        }));
        columns.CloseComponent();

        columns.OpenComponent<BbDataGridTemplateColumn<Shooting>>(226);
        columns.AddComponentParameter(227, "Title", L["Field_Project"].Value);
        columns.AddComponentParameter(228, "CellTemplate", (RenderFragment<Shooting>)(shooting => cell =>
            cell.AddContent(229, shooting.Project?.Title ?? "—")));
        columns.CloseComponent();

        columns.OpenComponent<BbDataGridTemplateColumn<Shooting>>(231);
        columns.AddComponentParameter(232, "Title", L["Field_Client"].Value);
        columns.AddComponentParameter(233, "CellTemplate", (RenderFragment<Shooting>)(shooting => cell =>
            cell.AddContent(234, EffectiveClientName(shooting) ?? "—")));
        columns.CloseComponent();

        columns.OpenComponent<BbDataGridPropertyColumn<Shooting, string>>(236);
        columns.AddComponentParameter(237, "Property", (Expression<Func<Shooting, string>>)(s => s.Location));
        columns.AddComponentParameter(238, "Title", L["Field_Location"].Value);
        columns.AddComponentParameter(239, "Sortable", true);
        columns.CloseComponent();

        columns.OpenComponent<BbDataGridPropertyColumn<Shooting, DateTime?>>(241);
        columns.AddComponentParameter(242, "Property", (Expression<Func<Shooting, DateTime?>>)(s => s.ProductionDate));
        columns.AddComponentParameter(243, "Title", L["Field_ProductionDate"].Value);
        columns.AddComponentParameter(244, "Format", "d");
        columns.AddComponentParameter(245, "Sortable", true);
        columns.CloseComponent();

        columns.OpenComponent<BbDataGridTemplateColumn<Shooting>>(247);
        columns.AddComponentParameter(248, "Title", L["Field_DueDate"].Value);
        columns.AddComponentParameter(249, "CellTemplate", (RenderFragment<Shooting>)(shooting => cell =>
        {
            // A delivery date takes precedence over the due date: a delivered shooting shows its
            // delivery day even when a due date is set. An undelivered one gets a destructive
            // badge once its due day has passed, otherwise an outline badge.
            if (shooting.DeliveredAt is { } deliveredAt)
            {
                cell.OpenComponent<BbBadge>(250);
                cell.AddComponentParameter(251, "Variant", BadgeVariant.Secondary);
                cell.AddAttribute(252, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(253, L["Shootings_DeliveredFormat", DayLabel(deliveredAt)].Value)));
                cell.CloseComponent();
            }
            else if (shooting.DueDate is { } dueDate)
            {
                cell.OpenComponent<BbBadge>(254);
                cell.AddComponentParameter(255, "Variant",
                    IsOverdue(shooting.DueDate, shooting.DeliveredAt, DateTime.Today)
                        ? BadgeVariant.Destructive
                        : BadgeVariant.Outline);
                cell.AddAttribute(256, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(257, DayLabel(dueDate))));
                cell.CloseComponent();
            }
            else
            {
                cell.AddMarkupContent(258, "—");
            }
        }));
        columns.CloseComponent();

        columns.OpenComponent<BbDataGridTemplateColumn<Shooting>>(260);
        columns.AddComponentParameter(261, "Title", L["Backup_ColumnTitle"].Value);
        columns.AddComponentParameter(262, "CellTemplate", (RenderFragment<Shooting>)(shooting => cell =>
        {
            // An id missing from the state map yields the enum's default value. That value is
            // either shown as a dash, if it equals NoAssets, or rendered as a badge like any other
            // state.
            var backup = _backupStates.GetValueOrDefault(shooting.Id);
            // NoAssets shows a dash. Pending and BackedUp get muted badges, and every other state
            // falls through to the destructive variant.
            if (backup == ShootingBackupState.NoAssets)
            {
                cell.AddMarkupContent(263, "—");
            }
            else
            {
                cell.OpenComponent<BbBadge>(264);
                cell.AddComponentParameter(265, "Variant", backup switch
                {
                    ShootingBackupState.Pending => BadgeVariant.Outline,
                    ShootingBackupState.BackedUp => BadgeVariant.Secondary,
                    _ => BadgeVariant.Destructive,
                });
                cell.AddAttribute(266, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(267, L[$"Backup_State_{backup}"].Value)));
                cell.CloseComponent();
            }

            // The last drive backup is shown through DateLabel, so the UTC instant appears as a
            // local date.
            if (shooting.LastDriveBackupAt is { } lastDriveBackup)
            {
                cell.OpenElement(268, "span");
                cell.AddAttribute(269, "class", "form-hint");
                cell.AddContent(270, L["Drive_CardTitle"].Value);
                cell.AddMarkupContent(271, " · ");
                cell.AddContent(272, DateLabel(lastDriveBackup));
                cell.CloseElement();
            }
        }));
        columns.CloseComponent();

        columns.OpenComponent<BbDataGridTemplateColumn<Shooting>>(274);
        columns.AddComponentParameter(275, "Title", L["Copies_Title"].Value);
        columns.AddComponentParameter(276, "CellTemplate", (RenderFragment<Shooting>)(shooting => cell =>
        {
            // Shooting with no copy places show a dash. Otherwise each place becomes a name
            // followed by its joined caveats, if it has any.
            var places = CopyPlaces(shooting.Id);
            if (places.Count == 0)
            {
                cell.AddMarkupContent(277, "—");
                return;
            }

            cell.OpenElement(278, "div");
            cell.AddAttribute(279, "class", "copy-places");
            foreach (var place in places)
            {
                // The caveats are joined before the markup is built, so an empty string means no
                // hint span is rendered for this place.
                var caveats = string.Join(" · ", PlaceCaveats(place));
                cell.OpenElement(280, "span");
                cell.AddAttribute(281, "class", "copy-place");
                cell.OpenElement(282, "span");
                cell.AddAttribute(283, "class", "copy-place-name");
                cell.AddContent(284, PlaceName(place));
                cell.CloseElement();
                if (caveats.Length > 0)
                {
                    cell.OpenElement(285, "span");
                    cell.AddAttribute(286, "class", "form-hint");
                    cell.AddContent(287, caveats);
                    cell.CloseElement();
                }
                cell.CloseElement();
            }
            cell.CloseElement();
        }));
        columns.CloseComponent();

        columns.OpenComponent<BbDataGridTemplateColumn<Shooting>>(289);
        columns.AddComponentParameter(290, "Title", "");
        // The action column has no title and a fixed width for up to three icon buttons.
        columns.AddComponentParameter(291, "Width", "132px");
        columns.AddComponentParameter(292, "CellTemplate", (RenderFragment<Shooting>)(shooting => cell =>
        {
            cell.OpenElement(293, "div");
            cell.AddAttribute(294, "class", "row-actions");

            cell.OpenElement(295, "a");
            cell.AddAttribute(296, "class", "icon-button");
            cell.AddAttribute(297, "href", $"shootings/{shooting.Id}");
            cell.AddAttribute(298, "title", L["Action_Open"].Value);
            cell.AddAttribute(299, "aria-label", L["Action_ForItemFormat", L["Action_Open"].Value, shooting.Title].Value);
            RenderIcon(cell, 300, "eye", L["Action_Open"].Value);
            cell.CloseElement();

            cell.OpenElement(305, "button");
            cell.AddAttribute(306, "class", "icon-button");
            cell.AddAttribute(307, "type", "button");
            cell.AddAttribute(308, "title", L["Action_Edit"].Value);
            cell.AddAttribute(309, "aria-label", L["Action_ForItemFormat", L["Action_Edit"].Value, shooting.Title].Value);
            // The lambda captures this row's shooting. BeginEdit then works on a copy of it, not
            // on the row itself.
            cell.AddAttribute(310, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginEdit(shooting)));
            RenderIcon(cell, 311, "pencil", L["Action_Edit"].Value);
            cell.CloseElement();

            // Unsorted shootings get no delete button in the list.
            if (shooting.Kind != ShootingKind.Unsorted)
            {
                cell.OpenElement(315, "button");
                cell.AddAttribute(316, "class", "icon-button");
                cell.AddAttribute(317, "type", "button");
                cell.AddAttribute(318, "title", L["Action_Delete"].Value);
                cell.AddAttribute(319, "aria-label", L["Action_ForItemFormat", L["Action_Delete"].Value, shooting.Title].Value);
                // DeleteAsync asks for confirmation first, so this click does not delete anything
                // on its own.
                cell.AddAttribute(320, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(shooting)));
                RenderIcon(cell, 321, "trash-2", L["Action_Delete"].Value);
                cell.CloseElement();
            }

            cell.CloseElement();
        }));
        columns.CloseComponent();
    }

    /// <summary>
    /// Uses sequence through sequence+3. The icon carries the same localized action text as the
    /// title attribute of its button.
    /// </summary>
    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, string ariaLabel)
    {
        builder.OpenComponent<LucideIcon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", 16);
        builder.AddComponentParameter(sequence + 3, "AriaLabel", ariaLabel);
        builder.CloseComponent();
    }
}

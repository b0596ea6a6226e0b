/*
 * Renders the client administration screen in code through a hand-built render tree, and handles
 * every action on it. LoadAsync fills a full client cache plus per-client project and shooting
 * counts. ApplyFilters then narrows that cache in memory to the grid rows whenever the search text
 * or status filter changes. Three drafts live in fields (client edit, quick project, quick
 * shooting), and the begin methods keep at most one of them set, so only one card shows at a time.
 * Every repository write is followed by a reload, and all writes except the active toggle also
 * refresh the sidebar counts.
 */
using System.Linq.Expressions;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using ZalviRel.Core.Models;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages;

/// <summary>
/// Client administration page: app-wide list with search and active filter, inline create and
/// edit, and a confirmed (soft) delete. Wired to the real <see cref="IClientRepository"/>.
/// </summary>
[Route("/clients")]
public partial class Clients : ComponentBase
{
    /// <summary>
    /// Upper bound for a client name, counted after trimming. ValidateName rejects anything longer
    /// and passes this number into the localized message. A 120-letter name wrapped in spaces
    /// passes, while a 121-letter name fails.
    /// </summary>
    private const int NameMaxLength = 120;

    /// <summary>
    /// Supplies the client list, the reference counts and every client write. The shooting
    /// repository is also called after a new client is added, while the project repository serves
    /// only the quick-create card.
    /// </summary>
    [Inject] private IClientRepository Repository { get; set; } = default!;
    [Inject] private IShootingRepository ShootingRepository { get; set; } = default!;
    [Inject] private IProjectRepository ProjectRepository { get; set; } = default!;
    /// <summary>
    /// Shows the confirmation dialog that DeleteAsync awaits before anything is deleted.
    /// </summary>
    [Inject] private DialogService Dialogs { get; set; } = default!;
    /// <summary>
    /// Refreshed after client saves, quick creates and deletes so counts shown outside this page
    /// follow those changes.
    /// </summary>
    [Inject] private Services.SidebarCounts SidebarCounts { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// Localizer for every visible string. Indexers with extra arguments fill placeholders such as
    /// the maximum length or a client name.
    /// </summary>
    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;

    /// <summary>
    /// Full client list from the last load. Duplicate-name checks run against it, so a name hidden
    /// by the current filter still counts as taken.
    /// </summary>
    private IReadOnlyList<Client> _allClients = [];
    /// <summary>
    /// Subset of the cache shown in the grid, rebuilt by ApplyFilters as a materialized list.
    /// </summary>
    private IReadOnlyList<Client> _clients = [];
    /// <summary>
    /// Detached copy being edited or created; while it is non-null the edit card is shown. Changes
    /// stay in this copy until SaveAsync writes it.
    /// </summary>
    private Client? _editing;
    /// <summary>
    /// Chooses between Add and Update in SaveAsync and picks the card title. It also decides
    /// whether ValidateName compares against every client or skips the record being edited.
    /// </summary>
    private bool _isNew;
    /// <summary>
    /// Localized validation message for the name, or null when the last check passed. CanSave and
    /// the edit card both read it.
    /// </summary>
    private string? _nameError;
    /// <summary>
    /// Project and shooting counts keyed by client Id, replaced together on each load.
    /// </summary>
    private IReadOnlyDictionary<Guid, int> _projectCounts = new Dictionary<Guid, int>();
    private IReadOnlyDictionary<Guid, int> _shootingCounts = new Dictionary<Guid, int>();
    /// <summary>
    /// Options for the status filter: null for all, true for active, false for inactive. They are
    /// built in OnInitializedAsync because injected properties such as the localizer are not yet
    /// set when field initializers run.
    /// </summary>
    private IReadOnlyList<BlazorBlueprint.Primitives.SelectOption<bool?>> _activeFilterOptions = [];

    // Inline quick-create state for projects/shootings.
    private Project? _newProject;
    /// <summary>
    /// Draft shooting for the quick-create card. It is set only while no project draft and no
    /// client edit is open.
    /// </summary>
    private Shooting? _newShooting;
    /// <summary>
    /// Client that the open quick-create draft belongs to. Its name appears in the card title, and
    /// both quick-create cards render only while it is set.
    /// </summary>
    private Client? _quickCreateClient;

    /// <summary>
    /// Raw search text as typed. ApplyFilters trims it and ignores it when it is blank.
    /// </summary>
    private string _search = string.Empty;
    /// <summary>
    /// Status filter: null shows every client; otherwise only clients whose Active flag equals this
    /// value are shown.
    /// </summary>
    private bool? _activeFilter;

    /// <summary>
    /// Enables the save button only when the draft has a non-blank name and the last ValidateName
    /// run left no error. A freshly opened create card gives false because its name is empty, even
    /// though no validation has run yet.
    /// </summary>
    private bool CanSave => !string.IsNullOrWhiteSpace(_editing?.Name) && _nameError is null;

    /// <summary>
    /// The relative URI is resolved by NavigationManager against the app's base address. The grid's
    /// row click, the name link and the eye link all lead to this same detail route.
    /// </summary>
    private void OpenDetail(Client client) => Navigation.NavigateTo($"clients/{client.Id}");

    /// <summary>
    /// Called from the name input's change callback so the error message follows the text as it is
    /// edited.
    /// </summary>
    private void OnNameChanged() => ValidateName();

    /// <summary>
    /// Checks the trimmed draft name against three rules in order and stops at the first failure,
    /// storing its message in _nameError and returning false. The rules are: required, at most
    /// NameMaxLength characters, and unique among all loaded clients regardless of case and
    /// surrounding spaces.
    /// </summary>
    private bool ValidateName()
    {
        // Cleared first so that a passing check leaves no stale message behind.
        _nameError = null;
        // A missing draft or a null name is treated as empty and fails the required rule.
        var name = _editing?.Name?.Trim() ?? string.Empty;

        if (string.IsNullOrEmpty(name))
        {
            _nameError = L["Validation_NameRequired"];
            return false;
        }
        if (name.Length > NameMaxLength)
        {
            _nameError = L["Validation_NameTooLong", NameMaxLength];
            return false;
        }
        // When editing, the record's own entry is skipped, so renaming "Studio" to "studio"
        // passes. When creating, every loaded client takes part. Stored names are trimmed too, so
        // a stored "Studio " blocks a new "STUDIO". The _editing dereference is reached only with
        // a non-null draft, because a null draft already failed the required rule.
        if (_allClients.Any(client =>
                (_isNew || client.Id != _editing!.Id) &&
                string.Equals(client.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)))
        {
            _nameError = L["Validation_NameDuplicate"];
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds the filter options, then performs the first load.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _activeFilterOptions =
        [
            new(null, L["Filter_AllStatuses"]),
            new(true, L["Clients_StatusActive"]),
            new(false, L["Clients_StatusInactive"])
        ];
        // Blazor renders once while this await is pending, so the grid first appears with the
        // empty initial lists.
        await LoadAsync();
    }

    /// <summary>
    /// Reloads the client cache and both count maps, then re-applies the current search and status
    /// filter. This keeps the user's filtering in place across reloads.
    /// </summary>
    private async Task LoadAsync()
    {
        // Clients are fetched first, then counts. Both awaits complete before ApplyFilters, so
        // grid rows and count columns come from the same load.
        _allClients = await Repository.GetAllAsync();
        (_projectCounts, _shootingCounts) = await Repository.GetReferenceCountsAsync();
        ApplyFilters();
    }

    /// <summary>
    /// Narrows the cached clients without calling the repository, so typing in the search box never
    /// triggers a reload.
    /// </summary>
    private void ApplyFilters()
    {
        IEnumerable<Client> query = _allClients;

        if (!string.IsNullOrWhiteSpace(_search))
        {
            // The trimmed term is matched as a case-insensitive substring: "  ann " becomes "ann"
            // and matches "Bannerwerk".
            var term = _search.Trim();
            query = query.Where(client => client.Name.Contains(term, StringComparison.OrdinalIgnoreCase));
        }
        // The pattern binds the non-null filter value. A null filter skips this step and keeps
        // both active and inactive clients.
        if (_activeFilter is { } active)
        {
            query = query.Where(client => client.Active == active);
        }

        _clients = query.ToList();
    }

    /// <summary>
    /// Returns both filters to their defaults and rebuilds the grid list from the cache, with no
    /// reload.
    /// </summary>
    private void ResetFilters()
    {
        _search = string.Empty;
        _activeFilter = null;
        ApplyFilters();
    }

    /// <summary>
    /// A client with no entry in the count map yields 0 rather than throwing.
    /// </summary>
    private int ProjectCount(Client client) => _projectCounts.GetValueOrDefault(client.Id);

    private int ShootingCount(Client client) => _shootingCounts.GetValueOrDefault(client.Id);

    /// <summary>
    /// Opens the edit card for a new client. Any quick-create draft is discarded so only this card
    /// stays open.
    /// </summary>
    private void BeginCreate()
    {
        _isNew = true;
        _nameError = null;
        CancelQuickCreate();
        // Starts with an empty name, so the save button stays disabled until a name is typed. Id
        // and timestamps are not set here.
        _editing = new Client { Name = string.Empty };
    }

    /// <summary>
    /// The quick-create cards require only a non-blank title.
    /// </summary>
    private bool CanSaveProject => !string.IsNullOrWhiteSpace(_newProject?.Title);

    private bool CanSaveShooting => !string.IsNullOrWhiteSpace(_newShooting?.Title);

    /// <summary>
    /// Opens the project card for the row's client. Any client edit and shooting draft are closed
    /// first, so at most one card is shown.
    /// </summary>
    private void BeginCreateProject(Client client)
    {
        CancelEdit();
        _newShooting = null;
        _quickCreateClient = client;
        // The draft is linked to the client through ClientId up front. Only the title and
        // description are entered on the card.
        _newProject = new Project
        {
            Title = string.Empty,
            ClientId = client.Id
        };
    }

    /// <summary>
    /// Mirrors BeginCreateProject for shootings: it closes the client edit and any project draft,
    /// then opens a shooting draft for the row's client.
    /// </summary>
    private void BeginCreateShooting(Client client)
    {
        CancelEdit();
        _newProject = null;
        _quickCreateClient = client;
        // New shootings start in the LateCapture state and are linked to the row's client. Title,
        // location, production date and description come from the card.
        _newShooting = new Shooting
        {
            Title = string.Empty,
            State = Core.Enums.ShootingState.LateCapture,
            ClientId = client.Id
        };
    }

    /// <summary>
    /// Drops both drafts and the owning client, which hides both quick-create cards. BeginCreate
    /// and BeginEdit also call it to keep the cards exclusive.
    /// </summary>
    private void CancelQuickCreate()
    {
        _newProject = null;
        _newShooting = null;
        _quickCreateClient = null;
    }

    /// <summary>
    /// Guards again so nothing is written without a draft and a title, independent of the button's
    /// Disabled state. It then adds the project, closes the card, reloads so the project count
    /// column updates, and refreshes the sidebar counts.
    /// </summary>
    private async Task SaveProjectAsync()
    {
        if (_newProject is null || !CanSaveProject)
            return;

        // The card closes only after AddAsync completes. If AddAsync throws, the draft and its
        // card remain open.
        await ProjectRepository.AddAsync(_newProject);
        CancelQuickCreate();
        await LoadAsync();
        await SidebarCounts.RefreshAsync();
    }

    /// <summary>
    /// Same flow as SaveProjectAsync, but writes through the shooting repository; the reload
    /// updates the shooting count column.
    /// </summary>
    private async Task SaveShootingAsync()
    {
        if (_newShooting is null || !CanSaveShooting)
            return;

        await ShootingRepository.AddAsync(_newShooting);
        CancelQuickCreate();
        await LoadAsync();
        await SidebarCounts.RefreshAsync();
    }

    /// <summary>
    /// Opens the edit card on a copy of the row's client. Edits in the card do not change the grid
    /// row until SaveAsync stores them and the list is reloaded, and Cancel simply drops the copy.
    /// </summary>
    private void BeginEdit(Client client)
    {
        _isNew = false;
        _nameError = null;

        CancelQuickCreate();
        // Copies identity, flags and timestamps so that UpdateAsync receives the record's Id and
        // existing metadata along with the edited Name, Commercial and Active values.
        _editing = new Client
        {
            Id = client.Id,
            Name = client.Name,
            Commercial = client.Commercial,
            Active = client.Active,
            DeletedAt = client.DeletedAt,
            Created = client.Created,
            LastModified = client.LastModified
        };
    }

    /// <summary>
    /// Flips the stored active flag directly without opening the edit card, then reloads so the
    /// badge, the icon and the status filter reflect the new value. With the filter set to active,
    /// a deactivated client drops out of the grid after the reload.
    /// </summary>
    private async Task ToggleActiveAsync(Client client)
    {
        await Repository.SetActiveAsync(client.Id, !client.Active);
        await LoadAsync();
    }

    /// <summary>
    /// Discards the draft and its error. _isNew is left unchanged until the next BeginCreate or
    /// BeginEdit sets it again.
    /// </summary>
    private void CancelEdit()
    {
        _editing = null;
        _nameError = null;
    }

    /// <summary>
    /// Trims the name, validates it, then adds or updates depending on _isNew. The card closes and
    /// data reloads only after the write completes. A failed validation returns early and keeps the
    /// card open with its message.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_editing is null)
            return;

        // Trimmed before validating so the stored name has no surrounding spaces. ValidateName
        // trims too, so both agree on the length and duplicate checks.
        _editing.Name = _editing.Name?.Trim() ?? string.Empty;

        if (!ValidateName())
            return;

        if (_isNew)
        {
            await Repository.AddAsync(_editing);
            // Runs only when a client is created, never on update, and receives the localized
            // general title.
            await ShootingRepository.EnsureGeneralShootingsAsync(L["Shooting_GeneralTitle"]);
        }
        else
        {
            await Repository.UpdateAsync(_editing);
        }

        // The card is closed before the reload so the next render shows the refreshed grid without
        // the form.
        _editing = null;
        await LoadAsync();
        await SidebarCounts.RefreshAsync();
    }

    /// <summary>
    /// Asks for confirmation in a destructive-styled dialog that names the client; declining
    /// changes nothing. On confirm, it deletes by Id, reloads the data and refreshes the sidebar
    /// counts.
    /// </summary>
    private async Task DeleteAsync(Client client)
    {
        var confirmation = await Dialogs.ConfirmAsync(
            L["Confirm_DeleteTitle", client.Name],
            L["Confirm_SoftDeleteText"],
            new ConfirmDialogOptions { Destructive = true });

        if (!confirmation.Confirmed)
            return;

        await Repository.DeleteAsync(client.Id);
        await LoadAsync();
        await SidebarCounts.RefreshAsync();
    }

    /// <summary>
    /// Wraps a string as a render fragment that writes it at the given sequence. It is used for
    /// every ChildContent that is plain text.
    /// </summary>
    private static RenderFragment Text(int sequence, string text) => content => content.AddContent(sequence, text);

    /// <summary>
    /// Builds the page without Razor markup, in this order: browser title, header with the New
    /// button, whichever draft card is open, filters, grid. Each call site uses a fixed literal
    /// sequence number so Blazor's diffing can match frames across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The page-title format receives the localized section name as its argument.
        builder.AddAttribute(1, "ChildContent", Text(2, L["PageTitle_Format", L["Nav_Clients"].Value]));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "admin-page");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "page-header");
        builder.OpenElement(8, "h1");
        builder.AddContent(9, L["Nav_Clients"].Value);
        builder.CloseElement();
        builder.OpenComponent<BbButton>(11);
        // Creating a client opens the edit card at the top of this page instead of navigating
        // away.
        builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginCreate));
        builder.AddAttribute(13, "ChildContent", Text(14, L["Clients_New"]));
        builder.CloseComponent();
        builder.CloseElement();

        // Each card checks its own draft, and the begin methods keep at most one draft set.
        if (_editing is not null)
            RenderEditCard(builder);

        // Both the draft and its client must be set, because the card title reads the client's
        // name.
        if (_newProject is not null && _quickCreateClient is not null)
            RenderProjectCard(builder);

        if (_newShooting is not null && _quickCreateClient is not null)
            RenderShootingCard(builder);

        RenderFilters(builder);
        RenderGrid(builder);

        builder.CloseElement();
    }

    /// <summary>
    /// One card serves both create and edit, with the title switched by _isNew. The name,
    /// commercial flag and active flag are bound to the _editing copy, never to a grid row.
    /// </summary>
    private void RenderEditCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbCard>(15);
        builder.AddComponentParameter(16, "Class", "mt-6 max-w-xl");
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<BbCardHeader>(18);
            card.AddAttribute(19, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<BbCardTitle>(20);
                header.AddAttribute(21, "ChildContent", Text(22, _isNew ? L["Clients_New"] : L["Action_Edit"]));
                header.CloseComponent();
            }));
            card.CloseComponent();

            card.OpenComponent<BbCardContent>(24);
            card.AddAttribute(25, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(26, "div");
                content.AddAttribute(27, "class", "form-field");
                content.OpenComponent<BbLabel>(28);
                content.AddComponentParameter(29, "For", "client-name");
                content.AddAttribute(30, "ChildContent", Text(31, L["Field_Name"]));
                content.CloseComponent();
                content.OpenComponent<BbInput>(33);
                content.AddComponentParameter(34, "Id", "client-name");
                // Value, ValueChanged and ValueExpression form Blazor's two-way binding triple.
                // The callback writes to the draft and revalidates, so the error text and the save
                // button update on the next render.
                content.AddComponentParameter(35, "Value", _editing!.Name);
                content.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
                {
                    _editing!.Name = value;
                    OnNameChanged();
                }));
                content.AddComponentParameter(37, "ValueExpression", (Expression<Func<string>>)(() => _editing!.Name));
                content.CloseComponent();
                // The error paragraph sits inside the name field's div and appears only while
                // ValidateName holds a message.
                if (_nameError is not null)
                {
                    content.OpenElement(38, "p");
                    content.AddAttribute(39, "class", "form-error");
                    content.AddContent(40, _nameError);
                    content.CloseElement();
                }
                content.CloseElement();

                content.OpenElement(42, "div");
                content.AddAttribute(43, "class", "form-field form-field-inline");
                content.OpenComponent<BbCheckbox>(44);
                content.AddComponentParameter(45, "Id", "client-commercial");
                // The checkbox writes straight into the draft; no validation depends on it.
                content.AddComponentParameter(46, "Checked", _editing!.Commercial);
                content.AddComponentParameter(47, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => { _editing!.Commercial = value; }));
                content.AddComponentParameter(48, "CheckedExpression", (Expression<Func<bool>>)(() => _editing!.Commercial));
                content.CloseComponent();
                content.OpenComponent<BbLabel>(50);
                content.AddComponentParameter(51, "For", "client-commercial");
                content.AddAttribute(52, "ChildContent", Text(53, L["Clients_TypeCommercial"]));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(55, "div");
                content.AddAttribute(56, "class", "form-field form-field-inline");
                content.OpenComponent<BbCheckbox>(57);
                content.AddComponentParameter(58, "Id", "client-active");
                content.AddComponentParameter(59, "Checked", _editing!.Active);
                content.AddComponentParameter(60, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => { _editing!.Active = value; }));
                content.AddComponentParameter(61, "CheckedExpression", (Expression<Func<bool>>)(() => _editing!.Active));
                content.CloseComponent();
                content.OpenComponent<BbLabel>(63);
                content.AddComponentParameter(64, "For", "client-active");
                content.AddAttribute(65, "ChildContent", Text(66, L["Clients_StatusActive"]));
                content.CloseComponent();
                content.CloseElement();
            }));
            card.CloseComponent();

            card.OpenComponent<BbCardFooter>(68);
            card.AddComponentParameter(69, "Class", "flex items-center gap-2");
            card.AddAttribute(70, "ChildContent", (RenderFragment)(footer =>
            {
                footer.OpenComponent<BbButton>(71);
                footer.AddComponentParameter(72, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                // The button is disabled through CanSave, but SaveAsync still runs its own
                // validation.
                footer.AddComponentParameter(73, "Disabled", !CanSave);
                footer.AddAttribute(74, "ChildContent", Text(75, L["Action_Save"]));
                footer.CloseComponent();
                footer.OpenComponent<BbButton>(77);
                footer.AddComponentParameter(78, "Variant", ButtonVariant.Outline);
                // Cancel drops the draft without calling the repository.
                footer.AddComponentParameter(79, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
                footer.AddAttribute(80, "ChildContent", Text(81, L["Action_Cancel"]));
                footer.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Quick project card with only title and description fields. The client link was already set
    /// when the draft was created.
    /// </summary>
    private void RenderProjectCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbCard>(82);
        builder.AddComponentParameter(83, "Class", "mt-6 max-w-xl");
        builder.AddAttribute(84, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<BbCardHeader>(85);
            card.AddAttribute(86, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<BbCardTitle>(87);
                // The title names the owning client through a format placeholder.
                header.AddAttribute(88, "ChildContent", Text(89, L["Clients_NewProjectFor", _quickCreateClient!.Name]));
                header.CloseComponent();
            }));
            card.CloseComponent();

            card.OpenComponent<BbCardContent>(91);
            card.AddAttribute(92, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(93, "div");
                content.AddAttribute(94, "class", "form-field");
                content.OpenComponent<BbLabel>(95);
                content.AddComponentParameter(96, "For", "quick-project-title");
                content.AddAttribute(97, "ChildContent", Text(98, L["Field_Title"]));
                content.CloseComponent();
                content.OpenComponent<BbInput>(100);
                content.AddComponentParameter(101, "Id", "quick-project-title");
                content.AddComponentParameter(102, "Value", _newProject!.Title);
                content.AddComponentParameter(103, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _newProject!.Title = value; }));
                content.AddComponentParameter(104, "ValueExpression", (Expression<Func<string>>)(() => _newProject!.Title));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(106, "div");
                content.AddAttribute(107, "class", "form-field");
                content.OpenComponent<BbLabel>(108);
                content.AddComponentParameter(109, "For", "quick-project-description");
                content.AddAttribute(110, "ChildContent", Text(111, L["Field_Description"]));
                content.CloseComponent();
                content.OpenComponent<BbTextarea>(113);
                content.AddComponentParameter(114, "Id", "quick-project-description");
                content.AddComponentParameter(115, "Value", _newProject!.Description);
                content.AddComponentParameter(116, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _newProject!.Description = value; }));
                content.AddComponentParameter(117, "ValueExpression", (Expression<Func<string>>)(() => _newProject!.Description));
                content.CloseComponent();
                content.CloseElement();
            }));
            card.CloseComponent();

            card.OpenComponent<BbCardFooter>(119);
            card.AddComponentParameter(120, "Class", "flex items-center gap-2");
            card.AddAttribute(121, "ChildContent", (RenderFragment)(footer =>
            {
                footer.OpenComponent<BbButton>(122);
                footer.AddComponentParameter(123, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveProjectAsync));
                // Stays disabled until a non-blank title is typed.
                footer.AddComponentParameter(124, "Disabled", !CanSaveProject);
                footer.AddAttribute(125, "ChildContent", Text(126, L["Action_Save"]));
                footer.CloseComponent();
                footer.OpenComponent<BbButton>(128);
                footer.AddComponentParameter(129, "Variant", ButtonVariant.Outline);
                footer.AddComponentParameter(130, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelQuickCreate));
                footer.AddAttribute(131, "ChildContent", Text(132, L["Action_Cancel"]));
                footer.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Quick shooting card with title, location, production date and description, bound to
    /// _newShooting the same way the project card binds its draft.
    /// </summary>
    private void RenderShootingCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbCard>(133);
        builder.AddComponentParameter(134, "Class", "mt-6 max-w-xl");
        builder.AddAttribute(135, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<BbCardHeader>(136);
            card.AddAttribute(137, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<BbCardTitle>(138);
                header.AddAttribute(139, "ChildContent", Text(140, L["Clients_NewShootingFor", _quickCreateClient!.Name]));
                header.CloseComponent();
            }));
            card.CloseComponent();

            card.OpenComponent<BbCardContent>(142);
            card.AddAttribute(143, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(144, "div");
                content.AddAttribute(145, "class", "form-field");
                content.OpenComponent<BbLabel>(146);
                content.AddComponentParameter(147, "For", "quick-shooting-title");
                content.AddAttribute(148, "ChildContent", Text(149, L["Field_Title"]));
                content.CloseComponent();
                content.OpenComponent<BbInput>(151);
                content.AddComponentParameter(152, "Id", "quick-shooting-title");
                content.AddComponentParameter(153, "Value", _newShooting!.Title);
                content.AddComponentParameter(154, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _newShooting!.Title = value; }));
                content.AddComponentParameter(155, "ValueExpression", (Expression<Func<string>>)(() => _newShooting!.Title));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(157, "div");
                content.AddAttribute(158, "class", "form-field");
                content.OpenComponent<BbLabel>(159);
                content.AddComponentParameter(160, "For", "quick-shooting-location");
                content.AddAttribute(161, "ChildContent", Text(162, L["Field_Location"]));
                content.CloseComponent();
                content.OpenComponent<BbInput>(164);
                content.AddComponentParameter(165, "Id", "quick-shooting-location");
                content.AddComponentParameter(166, "Value", _newShooting!.Location);
                content.AddComponentParameter(167, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _newShooting!.Location = value; }));
                content.AddComponentParameter(168, "ValueExpression", (Expression<Func<string>>)(() => _newShooting!.Location));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(170, "div");
                content.AddAttribute(171, "class", "form-field");
                content.OpenComponent<BbLabel>(172);
                content.AddAttribute(173, "ChildContent", Text(174, L["Field_ProductionDate"]));
                content.CloseComponent();
                content.OpenComponent<BbFormFieldDatePicker>(176);
                content.AddComponentParameter(177, "Placeholder", L["Field_PickDate"].Value);
                // The date is nullable, so leaving the picker empty stores null.
                content.AddComponentParameter(178, "Value", _newShooting!.ProductionDate);
                content.AddComponentParameter(179, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, value => { _newShooting!.ProductionDate = value; }));
                content.AddComponentParameter(180, "ValueExpression", (Expression<Func<DateTime?>>)(() => _newShooting!.ProductionDate));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(182, "div");
                content.AddAttribute(183, "class", "form-field");
                content.OpenComponent<BbLabel>(184);
                content.AddComponentParameter(185, "For", "quick-shooting-description");
                content.AddAttribute(186, "ChildContent", Text(187, L["Field_Description"]));
                content.CloseComponent();
                content.OpenComponent<BbTextarea>(189);
                content.AddComponentParameter(190, "Id", "quick-shooting-description");
                content.AddComponentParameter(191, "Value", _newShooting!.Description);
                content.AddComponentParameter(192, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _newShooting!.Description = value; }));
                content.AddComponentParameter(193, "ValueExpression", (Expression<Func<string>>)(() => _newShooting!.Description));
                content.CloseComponent();
                content.CloseElement();
            }));
            card.CloseComponent();

            card.OpenComponent<BbCardFooter>(195);
            card.AddComponentParameter(196, "Class", "flex items-center gap-2");
            card.AddAttribute(197, "ChildContent", (RenderFragment)(footer =>
            {
                footer.OpenComponent<BbButton>(198);
                footer.AddComponentParameter(199, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveShootingAsync));
                footer.AddComponentParameter(200, "Disabled", !CanSaveShooting);
                footer.AddAttribute(201, "ChildContent", Text(202, L["Action_Save"]));
                footer.CloseComponent();
                footer.OpenComponent<BbButton>(204);
                footer.AddComponentParameter(205, "Variant", ButtonVariant.Outline);
                footer.AddComponentParameter(206, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelQuickCreate));
                footer.AddAttribute(207, "ChildContent", Text(208, L["Action_Cancel"]));
                footer.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Filter bar. Both inputs write their field and call ApplyFilters at once, so the grid updates
    /// as the user types or picks a status.
    /// </summary>
    private void RenderFilters(RenderTreeBuilder builder)
    {
        builder.OpenElement(209, "div");
        builder.AddAttribute(210, "class", "filters mt-6");

        builder.OpenComponent<BbInput>(211);
        builder.AddComponentParameter(212, "Placeholder", L["Clients_SearchPlaceholder"].Value);
        builder.AddComponentParameter(213, "Value", _search);
        builder.AddComponentParameter(214, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
        {
            _search = value;
            ApplyFilters();
        }));
        builder.AddComponentParameter(215, "ValueExpression", (Expression<Func<string>>)(() => _search));
        builder.CloseComponent();

        builder.OpenComponent<BbFormFieldSelect<bool?>>(217);
        // The first option carries null, so picking the all-statuses entry clears the filter. The
        // placeholder uses the same label.
        builder.AddComponentParameter(218, "Options", _activeFilterOptions);
        builder.AddComponentParameter(219, "Placeholder", L["Filter_AllStatuses"].Value);
        builder.AddComponentParameter(220, "Value", _activeFilter);
        builder.AddComponentParameter(221, "ValueChanged", EventCallback.Factory.Create<bool?>(this, value =>
        {
            _activeFilter = value;
            ApplyFilters();
        }));
        builder.AddComponentParameter(222, "ValueExpression", (Expression<Func<bool?>>)(() => _activeFilter));
        builder.CloseComponent();

        // The reset button appears only while HasActiveFilter holds.
        if (HasActiveFilter)
        {
            builder.OpenComponent<BbButton>(223);
            builder.AddComponentParameter(224, "Variant", ButtonVariant.Ghost);
            builder.AddComponentParameter(225, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFilters));
            builder.AddAttribute(226, "ChildContent", Text(227, L["Filter_Reset"]));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Grid over the filtered list, keyed by Id so rows keep their identity when the list is
    /// rebuilt after a reload.
    /// </summary>
    private void RenderGrid(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbDataGrid<Client>>(229);
        builder.AddComponentParameter(230, "Items", _clients);
        builder.AddComponentParameter(231, "ItemKey", (Func<Client, object>)(c => c.Id));
        builder.AddComponentParameter(232, "Class", "mt-4");
        // A row click opens the client detail page.
        builder.AddComponentParameter(233, "OnRowClick", EventCallback.Factory.Create<Client>(this, OpenDetail));
        // Shown whenever the filtered list is empty, including when no client matches the search.
        builder.AddComponentParameter(234, "EmptyTemplate", (RenderFragment)(empty =>
        {
            empty.OpenElement(235, "div");
            empty.AddAttribute(236, "class", "grid-empty");
            empty.AddContent(237, L["Grid_Empty"].Value);
            empty.CloseElement();
        }));
        builder.AddComponentParameter(238, "Columns", (RenderFragment)RenderColumns);
        builder.CloseComponent();
    }

    /// <summary>
    /// Columns in order: name link, type badge, status badge, project count, shooting count,
    /// created date, and an untitled actions column.
    /// </summary>
    private void RenderColumns(RenderTreeBuilder columns)
    {
        columns.OpenComponent<BbDataGridPropertyColumn<Client, string>>(239);
        columns.AddComponentParameter(240, "Property", (Expression<Func<Client, string>>)(c => c.Name));
        columns.AddComponentParameter(241, "Title", L["Field_Name"].Value);
        columns.AddComponentParameter(242, "Sortable", true);
        // The name cell is a plain link to the detail route, the same target as the row click.
        columns.AddComponentParameter(243, "CellTemplate", (RenderFragment<Client>)(client => cell =>
        {
            cell.OpenElement(244, "a");
            cell.AddAttribute(245, "class", "grid-link");
            cell.AddAttribute(246, "href", $"clients/{client.Id}");
            cell.AddContent(247, client.Name);
            cell.CloseElement();
        }));
        columns.CloseComponent();

        columns.OpenComponent<BbDataGridPropertyColumn<Client, bool>>(249);
        columns.AddComponentParameter(250, "Property", (Expression<Func<Client, bool>>)(c => c.Commercial));
        columns.AddComponentParameter(251, "Title", L["Clients_ColumnType"].Value);
        columns.AddComponentParameter(252, "Sortable", true);
        columns.AddComponentParameter(253, "CellTemplate", (RenderFragment<Client>)(client => cell =>
        {
            cell.OpenComponent<BbBadge>(254);
            // Commercial clients get the default badge and private ones the secondary badge, while
            // sorting uses the underlying bool.
            cell.AddComponentParameter(255, "Variant", client.Commercial ? BadgeVariant.Default : BadgeVariant.Secondary);
            cell.AddAttribute(256, "ChildContent", Text(257, client.Commercial ? L["Clients_TypeCommercial"] : L["Clients_TypePrivate"]));
            cell.CloseComponent();
        }));
        columns.CloseComponent();

        columns.OpenComponent<BbDataGridPropertyColumn<Client, bool>>(259);
        columns.AddComponentParameter(260, "Property", (Expression<Func<Client, bool>>)(c => c.Active));
        columns.AddComponentParameter(261, "Title", L["Field_State"].Value);
        columns.AddComponentParameter(262, "Sortable", true);
        columns.AddComponentParameter(263, "CellTemplate", (RenderFragment<Client>)(client => cell =>
        {
            cell.OpenComponent<BbBadge>(264);
            cell.AddComponentParameter(265, "Variant", client.Active ? BadgeVariant.Default : BadgeVariant.Secondary);
            cell.AddAttribute(266, "ChildContent", Text(267, client.Active ? L["Clients_StatusActive"] : L["Clients_StatusInactive"]));
            cell.CloseComponent();
        }));
        columns.CloseComponent();

        columns.OpenComponent<BbDataGridTemplateColumn<Client>>(269);
        columns.AddComponentParameter(270, "Title", L["Nav_Projects"].Value);
        // Template columns read the count maps filled by LoadAsync, so a client missing from a map
        // shows 0.
        columns.AddComponentParameter(271, "CellTemplate", (RenderFragment<Client>)(client => cell =>
            cell.AddContent(272, ProjectCount(client))));
        columns.CloseComponent();

        columns.OpenComponent<BbDataGridTemplateColumn<Client>>(274);
        columns.AddComponentParameter(275, "Title", L["Nav_Shootings"].Value);
        columns.AddComponentParameter(276, "CellTemplate", (RenderFragment<Client>)(client => cell =>
            cell.AddContent(277, ShootingCount(client))));
        columns.CloseComponent();

        columns.OpenComponent<BbDataGridPropertyColumn<Client, DateTime>>(279);
        columns.AddComponentParameter(280, "Property", (Expression<Func<Client, DateTime>>)(c => c.Created));
        columns.AddComponentParameter(281, "Title", L["Field_Created"].Value);
        // The standard "d" format prints only the short date, without the time.
        columns.AddComponentParameter(282, "Format", "d");
        columns.AddComponentParameter(283, "Sortable", true);
        columns.CloseComponent();

        columns.OpenComponent<BbDataGridTemplateColumn<Client>>(285);
        columns.AddComponentParameter(286, "Title", "");
        // Fixed width that leaves room for the row of icon buttons.
        columns.AddComponentParameter(287, "Width", "240px");
        columns.AddComponentParameter(288, "CellTemplate", (RenderFragment<Client>)(client => cell => RenderRowActions(cell, client)));
        columns.CloseComponent();
    }

    /// <summary>
    /// Icon actions for one row: open link, new project, new shooting, edit, toggle active and
    /// delete. Each callback captures this row's client.
    /// </summary>
    private void RenderRowActions(RenderTreeBuilder cell, Client client)
    {
        // Label and icon describe the action a click will perform. An active client shows the
        // deactivate label with the user-x icon, and an inactive one shows activate with
        // user-check.
        var toggleLabel = client.Active ? L["Action_Deactivate"].Value : L["Action_Activate"].Value;

        cell.OpenElement(289, "div");
        cell.AddAttribute(290, "class", "row-actions");
        // Clicks on the action buttons stay inside the cell and do not trigger the row click.
        cell.AddEventStopPropagationAttribute(299, "onclick", true);

        cell.OpenElement(291, "a");
        cell.AddAttribute(292, "class", "icon-button");
        cell.AddAttribute(293, "href", $"clients/{client.Id}");
        cell.AddAttribute(294, "title", L["Action_Open"].Value);
        cell.OpenComponent<LucideIcon>(295);
        cell.AddComponentParameter(296, "Name", "eye");
        cell.AddComponentParameter(297, "Size", 16);
        cell.AddComponentParameter(298, "AriaLabel", L["Action_Open"].Value);
        cell.CloseComponent();
        cell.CloseElement();

        // type=button means the click only runs its callback and never submits an enclosing form.
        cell.OpenElement(300, "button");
        cell.AddAttribute(301, "class", "icon-button");
        cell.AddAttribute(302, "type", "button");
        cell.AddAttribute(303, "title", L["Projects_New"].Value);
        // Opens the project card for this row's client and closes any other open card.
        cell.AddAttribute(304, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginCreateProject(client)));
        cell.OpenComponent<LucideIcon>(305);
        cell.AddComponentParameter(306, "Name", "folder-plus");
        cell.AddComponentParameter(307, "Size", 16);
        cell.AddComponentParameter(308, "AriaLabel", L["Projects_New"].Value);
        cell.CloseComponent();
        cell.CloseElement();

        cell.OpenElement(310, "button");
        cell.AddAttribute(311, "class", "icon-button");
        cell.AddAttribute(312, "type", "button");
        cell.AddAttribute(313, "title", L["Shootings_New"].Value);
        cell.AddAttribute(314, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginCreateShooting(client)));
        cell.OpenComponent<LucideIcon>(315);
        cell.AddComponentParameter(316, "Name", "camera");
        cell.AddComponentParameter(317, "Size", 16);
        cell.AddComponentParameter(318, "AriaLabel", L["Shootings_New"].Value);
        cell.CloseComponent();
        cell.CloseElement();

        cell.OpenElement(320, "button");
        cell.AddAttribute(321, "class", "icon-button");
        cell.AddAttribute(322, "type", "button");
        cell.AddAttribute(323, "title", L["Action_Edit"].Value);
        cell.AddAttribute(324, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginEdit(client)));
        cell.OpenComponent<LucideIcon>(325);
        cell.AddComponentParameter(326, "Name", "pencil");
        cell.AddComponentParameter(327, "Size", 16);
        cell.AddComponentParameter(328, "AriaLabel", L["Action_Edit"].Value);
        cell.CloseComponent();
        cell.CloseElement();

        cell.OpenElement(330, "button");
        cell.AddAttribute(331, "class", "icon-button");
        cell.AddAttribute(332, "type", "button");
        cell.AddAttribute(333, "title", toggleLabel);
        // Writes immediately without any confirmation, unlike delete.
        cell.AddAttribute(334, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleActiveAsync(client)));
        cell.OpenComponent<LucideIcon>(335);
        cell.AddComponentParameter(336, "Name", client.Active ? "user-x" : "user-check");
        cell.AddComponentParameter(337, "Size", 16);
        cell.AddComponentParameter(338, "AriaLabel", toggleLabel);
        cell.CloseComponent();
        cell.CloseElement();

        cell.OpenElement(340, "button");
        cell.AddAttribute(341, "class", "icon-button");
        cell.AddAttribute(342, "type", "button");
        cell.AddAttribute(343, "title", L["Action_Delete"].Value);
        // Deleting still goes through the confirmation dialog in DeleteAsync before anything is
        // written.
        cell.AddAttribute(344, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(client)));
        cell.OpenComponent<LucideIcon>(345);
        cell.AddComponentParameter(346, "Name", "trash-2");
        cell.AddComponentParameter(347, "Size", 16);
        cell.AddComponentParameter(348, "AriaLabel", L["Action_Delete"].Value);
        cell.CloseComponent();
        cell.CloseElement();

        cell.CloseElement();
    }
}

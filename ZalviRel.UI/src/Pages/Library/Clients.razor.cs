using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using BlazorBlueprint.Primitives;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages.Library;

/// <summary>Manages the shooting clients: browsing, filtering, creating, editing and retiring them.</summary>
[Route("/clients")]
public partial class Clients : ComponentBase, IDisposable
{
    /// <summary>Client currently being added or edited; <see langword="null"/> when none is.</summary>
    private Client? _editing;

    /// <summary>Whether the client under edit is new rather than an existing one.</summary>
    private bool _isNew;

    /// <summary>Validation message shown beneath the name field; <see langword="null"/> when it is valid.</summary>
    private string? _nameError;

    /// <summary>Name loaded when editing started; used after save to propagate client-name changes to folders.</summary>
    private string? _editedFrom;

    /// <summary>Draft project being quick-created on a client; <see langword="null"/> when none is.</summary>
    private Project? _newProject;

    /// <summary>Draft shooting being quick-created on a client; <see langword="null"/> when none is.</summary>
    private Shooting? _newShooting;

    /// <summary>Client the quick-create draft belongs to; <see langword="null"/> when no draft is open.</summary>
    private Client? _quickCreateClient;

    /// <summary>Maximum allowed length of a client name.</summary>
    private const int NameMaxLength = 120;

    /// <summary>Every client, as last loaded from storage.</summary>
    private IReadOnlyList<Client> _allClients = [];

    /// <summary>Clients shown in the grid — the full list narrowed by the active search and status.</summary>
    private IReadOnlyList<Client> _clients = [];

    /// <summary>Live project counts per client, loaded alongside the clients so the grid stays reactive.</summary>
    private IReadOnlyDictionary<Guid, int> _projectCounts = new Dictionary<Guid, int>();

    /// <summary>Live shooting counts per client, loaded alongside the clients so the grid stays reactive.</summary>
    private IReadOnlyDictionary<Guid, int> _shootingCounts = new Dictionary<Guid, int>();

    /// <summary>Options offered by the status filter dropdown.</summary>
    private IReadOnlyList<SelectOption<bool?>> _activeFilterOptions = [];

    /// <summary>Free-text filter matched against the client name and e-mail; empty shows everything.</summary>
    private string _search = string.Empty;

    /// <summary>Status filter: only active clients, only inactive ones, or both.</summary>
    private bool? _activeFilter;

    private bool HasActiveFilter => !string.IsNullOrWhiteSpace(_search) || _activeFilter is not null;

    /// <summary>Whether a save is already running, so a double-click cannot commit the record twice.</summary>
    private bool _saving;

    [Inject] private IClientRepository Repository { get; set; } = null!;
    [Inject] private IShootingRepository ShootingRepository { get; set; } = null!;
    [Inject] private IProjectRepository ProjectRepository { get; set; } = null!;
    [Inject] private DialogService Dialogs { get; set; } = null!;
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ICatalogNotifier Notifier { get; set; } = null!;
    [Inject] private IShootingFolderService Folders { get; set; } = null!;
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;

    /// <summary>Whether the client under edit may be saved — its name is set and passes validation.</summary>
    private bool CanSave => !string.IsNullOrWhiteSpace(_editing?.Name) && _nameError is null;

    /// <summary>Opens the dedicated detail page for the client the user picked from the grid.</summary>
    private void OpenDetail(Client client) => Navigation.NavigateTo($"clients/{client.Id}");

    /// <summary>Re-runs name validation as the user types so feedback appears without waiting for save.</summary>
    private void OnNameChanged() => ValidateName();

    /// <summary>
    /// Checks the client name: it must be present, within the length limit and not
    /// already used by another client. Records the reason in <see cref="_nameError"/> and returns whether it passed.
    /// </summary>
    private bool ValidateName()
    {
        _nameError = null;
        // With no open editor the name counts as empty and fails as required.
        var name = _editing?.Name?.Trim() ?? string.Empty;

        if (string.IsNullOrEmpty(name))
        {
            _nameError = L["Validation_NameRequired"];
            return false;
        }

        // The length is measured after trimming, so surrounding spaces do not count toward the
        // 120-character limit.
        if (name.Length > NameMaxLength)
        {
            _nameError = L["Validation_NameTooLong", NameMaxLength];
            return false;
        }

        // The client being edited is left out of the duplicate check so keeping its own name is
        // allowed. A new client has no stored row to leave out, so it is compared with every
        // client. Names are trimmed and compared case-insensitively, so "Acme " clashes with
        // "acme".
        var duplicate = _allClients.Any(client =>
            (_isNew || client.Id != _editing!.Id) &&
            string.Equals(client.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
        if (duplicate)
        {
            _nameError = L["Validation_NameDuplicate"];
            return false;
        }

        return true;
    }

    /// <summary>Loads every client the first time the page renders, then keeps the grid in step with storage.</summary>
    protected override async Task OnInitializedAsync()
    {
        // The handler is subscribed before the first load so changes made during loading are not
        // missed. Dispose removes it, so the notifier does not keep this page alive after it
        // closes.
        Notifier.Changed += OnCatalogChanged;
        _activeFilterOptions =
        [
            new SelectOption<bool?>(null, L["Filter_AllStatuses"]),
            new SelectOption<bool?>(true, L["Clients_StatusActive"]),
            new SelectOption<bool?>(false, L["Clients_StatusInactive"])
        ];
        await LoadAsync();
    }

    /// <summary>Reloads the client list and re-applies the filters; run once per load or change.</summary>
    private async Task LoadAsync()
    {
        // Clients and their counts are loaded together so the grid never shows counts from an
        // older load.
        _allClients = await Repository.GetAllAsync();
        (_projectCounts, _shootingCounts) = await Repository.GetReferenceCountsAsync();
        ApplyFilters();
    }

    /// <summary>Recomputes the visible list from the loaded clients, the search text and the status filter.</summary>
    private void ApplyFilters()
    {
        IEnumerable<Client> query = _allClients;

        // A search made only of whitespace leaves the list unfiltered. A client with a null e-mail
        // can still match on its name.
        if (!string.IsNullOrWhiteSpace(_search))
        {
            var term = _search.Trim();
            query = query.Where(client =>
                client.Name.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                (client.Email?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // A null filter keeps clients of both statuses.
        if (_activeFilter is { } active)
        {
            query = query.Where(client => client.Active == active);
        }

        // The query is materialized into a list here so the grid does not re-run the filter on
        // every render.
        _clients = [.. query];
    }

    /// <summary>Clears the search and the status filter back to the full list.</summary>
    private void ResetFilters()
    {
        _search = string.Empty;
        _activeFilter = null;
        ApplyFilters();
    }

    /// <summary>
    /// Clients with no projects have no entry in the dictionary, so the count falls back to 0.
    /// </summary>
    private int ProjectCount(Client client) => _projectCounts.GetValueOrDefault(client.Id);

    private int ShootingCount(Client client) => _shootingCounts.GetValueOrDefault(client.Id);

    /// <summary>Starts a new client with an empty, not-yet-valid name.</summary>
    private void BeginCreate()
    {
        _isNew = true;
        _nameError = null;
        CancelQuickCreate();
        // The name starts empty, so Save stays disabled until a valid name has been typed.
        _editing = new Client { Name = string.Empty };
    }

    /// <summary>Whether the quick-create project draft has a title and may be saved.</summary>
    private bool CanSaveProject => !string.IsNullOrWhiteSpace(_newProject?.Title);

    /// <summary>Whether the quick-create shooting draft has a title and may be saved.</summary>
    private bool CanSaveShooting => !string.IsNullOrWhiteSpace(_newShooting?.Title);

    /// <summary>Starts a new project on the given client, closing any client edit or other open draft.</summary>
    private void BeginCreateProject(Client client)
    {
        // Only one form is shown at a time, so starting a draft closes any client edit and any
        // other draft.
        CancelEdit();
        _newShooting = null;
        _quickCreateClient = client;
        _newProject = new Project { Title = string.Empty, ClientId = client.Id };
    }

    /// <summary>Starts a new shooting on the given client, closing any client edit or other open draft.</summary>
    private void BeginCreateShooting(Client client)
    {
        CancelEdit();
        _newProject = null;
        _quickCreateClient = client;
        _newShooting = new Shooting { Title = string.Empty, ClientId = client.Id };
    }

    /// <summary>Discards any quick-create draft without persisting it.</summary>
    private void CancelQuickCreate()
    {
        _newProject = null;
        _newShooting = null;
        _quickCreateClient = null;
    }

    /// <summary>Persists the quick-create project draft with its client prefilled, then refreshes the grid.</summary>
    private async Task SaveProjectAsync()
    {
        // One _saving flag is shared by all three save methods, so only one save of any kind runs
        // at a time.
        if (_saving)
        {
            return;
        }

        _saving = true;
        try
        {
            // This check sits inside the try block so the finally still clears _saving when
            // nothing is saved.
            if (_newProject is null || !CanSaveProject)
            {
                return;
            }

            await ProjectRepository.AddAsync(_newProject);
            CancelQuickCreate();
            await LoadAsync();
        }
        finally
        {
            // The flag is cleared even when the save throws, so the Save buttons do not stay
            // disabled.
            _saving = false;
        }
    }

    /// <summary>Persists the quick-create shooting draft with its client prefilled, then refreshes the grid.</summary>
    private async Task SaveShootingAsync()
    {
        if (_saving)
        {
            return;
        }

        _saving = true;
        try
        {
            if (_newShooting is null || !CanSaveShooting)
            {
                return;
            }

            await ShootingRepository.AddAsync(_newShooting);
            CancelQuickCreate();
            await LoadAsync();
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>Opens an existing client in the editor and remembers its name at edit start.</summary>
    private void BeginEdit(Client client)
    {
        _isNew = false;
        _nameError = null;
        _editedFrom = client.Name;
        CancelQuickCreate();
        // The editor works on a copy, so the grid row stays unchanged until the save succeeds and
        // Cancel needs no rollback. ConcurrencyToken is carried over so the update can detect a
        // change made elsewhere in the meantime.
        _editing = new Client
        {
            Id = client.Id,
            Name = client.Name,
            Commercial = client.Commercial,
            Active = client.Active,
            Email = client.Email,
            Notes = client.Notes,
            DeletedAt = client.DeletedAt,
            Created = client.Created,
            LastModified = client.LastModified,
            ConcurrencyToken = client.ConcurrencyToken
        };
    }

    /// <summary>Flips a client between active and inactive and refreshes the grid.</summary>
    private async Task ToggleActiveAsync(Client client)
    {
        // The new status is the opposite of the row's status as last loaded. The reload that
        // follows brings the grid back in line with storage.
        await Repository.SetActiveAsync(client.Id, !client.Active);
        await LoadAsync();
    }

    /// <summary>Discards the open client edit without persisting anything.</summary>
    private void CancelEdit()
    {
        _editing = null;
        _nameError = null;
    }

    /// <summary>
    /// Persists the editor with its text fields tidied: the name and e-mail are
    /// trimmed and the notes reduce to <see langword="null"/> when left blank. A blank or invalid
    /// name never reaches storage. When an existing client is renamed, its shooting folders follow the new name.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_saving)
        {
            return;
        }

        _saving = true;
        try
        {
            if (_editing is null)
            {
                return;
            }

            // The name is trimmed before it is validated, so the stored name is exactly the one
            // that was checked.
            _editing.Name = _editing.Name?.Trim() ?? string.Empty;
            _editing.Email = NullIfBlank(_editing.Email);
            _editing.Notes = NullIfBlank(_editing.Notes);

            if (!ValidateName())
            {
            return;
            }

            if (_isNew)
            {
                await Repository.AddAsync(_editing);
            }
            else
            {
                var updated = await ConcurrencyFeedback.TrySaveAsync(
                    () => Repository.UpdateAsync(_editing),
                    Toasts,
                    L["Concurrency_ConflictMessage"],
                    L["Concurrency_ConflictTitle"]);

                // Folders are moved only after the update has succeeded and the name has actually
                // changed. The ordinal comparison means a case-only rename such as "acme" to
                // "Acme" also moves the folders.
                if (updated && !string.Equals(_editedFrom, _editing.Name, StringComparison.Ordinal))
                {
                    ShootingFolderFeedback.ReportBatch(Toasts, L, await Folders.MoveManyToCurrentNamesAsync(clientId: _editing.Id));
                }
            }

            // The editor closes and the list reloads whether or not the update went through, so
            // the grid shows what storage holds.
            _editing = null;
            await LoadAsync();
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>Reduces a blank or whitespace value to <see langword="null"/> and trims everything else.</summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Archives a client after the user confirms the soft delete, then refreshes the grid.</summary>
    /// <remarks>The record is hidden, not erased, so its projects and shootings can still point at it.</remarks>
    private async Task DeleteAsync(Client client)
    {
        var confirmation = await Dialogs.ConfirmAsync(
            L["Confirm_DeleteTitle", client.Name],
            L["Confirm_SoftDeleteText"],
            new ConfirmDialogOptions { Destructive = true, ConfirmText = L["Action_Delete"], CancelText = L["Action_Cancel"] });

        if (!confirmation.Confirmed)
        {
            return;
        }

        // This is a soft delete, so the related projects and shootings keep a valid client
        // reference.
        await Repository.DeleteAsync(client.Id);
        await LoadAsync();
    }

    /// <summary>Reloads the grid when another page changes clients, unless an edit or draft is in progress.</summary>
    private void OnCatalogChanged(CatalogArea area)
    {
        // Reloading is skipped while a client edit or a draft is open, so the form being filled in
        // is not disrupted. The list is reloaded anyway after the next save.
        if (area == CatalogArea.Clients && _editing is null && _newProject is null && _newShooting is null)
        {
            // The notifier can raise the event outside the component's render context, so the
            // reload is marshalled through InvokeAsync. StateHasChanged is needed because no UI
            // event is driving this render.
            InvokeAsync(async () =>
            {
                await LoadAsync();
                StateHasChanged();
            });
        }
    }

    /// <summary>Stops listening for catalog changes.</summary>
    public void Dispose()
    {
        Notifier.Changed -= OnCatalogChanged;
    }
}

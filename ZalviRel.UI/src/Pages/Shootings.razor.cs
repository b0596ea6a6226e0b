/*
 * Code-behind for the /shootings Blazor page, which lists shootings, filters them and edits them
 * inline. On initialization it builds localized state options, loads project and client options,
 * then queries shootings using the current filter values. Creating and editing both work on a
 * separate draft held in _editing, and _isNew decides whether saving adds or updates it. After a
 * save or delete the list is queried again and the sidebar counts are refreshed; a save also
 * reloads the option lists.
 */
using BlazorBlueprint.Components;
using BlazorBlueprint.Primitives;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Models;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages;

[Route("/shootings")]
public partial class Shootings : ComponentBase
{
    [Inject]
    private IShootingRepository Repository
    {
        get;
        set;
    } = null!;

    [Inject]
    private IProjectRepository ProjectRepository
    {
        get;
        set;
    } = null!;

    [Inject]
    private IClientRepository ClientRepository
    {
        get;
        set;
    } = null!;

    [Inject]
    private DialogService Dialogs
    {
        get;
        set;
    } = null!;

    [Inject]
    private SidebarCounts SidebarCounts
    {
        get;
        set;
    } = null!;

    [Inject]
    private NavigationManager Navigation
    {
        get;
        set;
    } = null!;

    /// <summary>
    /// Holds the last query result and is replaced as a whole by ApplyFiltersAsync.
    /// </summary>
    private IReadOnlyList<Shooting> _shootings = [];
    /// <summary>
    /// Null means no editor is open; otherwise this is the draft bound to the form.
    /// </summary>
    private Shooting? _editing;
    private bool _isNew;

    private IReadOnlyList<SelectOption<Guid?>> _projectOptions = [];
    private IReadOnlyList<SelectOption<Guid?>> _clientOptions = [];
    private IReadOnlyList<SelectOption<ShootingState>> _stateOptions = [];
    private IReadOnlyList<SelectOption<Guid?>> _filterClientOptions = [];
    private IReadOnlyList<SelectOption<ShootingState?>> _filterStateOptions = [];

    /// <summary>
    /// Each filter left null places no restriction and is passed straight to QueryAsync.
    /// </summary>
    private Guid? _filterClientId;
    private ShootingState? _filterState;
    private DateTime? _filterFrom;
    private DateTime? _filterTo;

    /// <summary>
    /// False when no draft exists or its title is empty or whitespace only.
    /// </summary>
    private bool CanSave => !string.IsNullOrWhiteSpace(_editing?.Title);

    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = null!;

    private void OpenDetail(Shooting shooting) =>
        Navigation.NavigateTo($"shootings/{shooting.Id}");

    protected override async Task OnInitializedAsync()
    {
        // Labels are looked up by the key "State_" plus the enum name, for example
        // State_Scheduled.
        _stateOptions = [.. Enum.GetValues<ShootingState>()
            .Select(state => new SelectOption<ShootingState>(state, L[$"State_{state}"]))];
        // The leading null entry stands for all statuses.
        _filterStateOptions =
        [
            new(null, L["Filter_AllStatuses"]),
            .. Enum.GetValues<ShootingState>()
                .Select(state => new SelectOption<ShootingState?>(state, L[$"State_{state}"]))
        ];

        await LoadOptionsAsync();
        await ApplyFiltersAsync();
    }

    private async Task LoadOptionsAsync()
    {
        var projects = await ProjectRepository.GetAllAsync();
        // The null first entry lets a shooting be saved without a project.
        _projectOptions = [new(null, L["Option_NoProject"]), .. projects
            .Select(project => new SelectOption<Guid?>(project.Id, project.Title))];

        var clients = await ClientRepository.GetAllAsync();
        _clientOptions = [new(null, L["Option_NoClient"]), .. clients
            .Select(client => new SelectOption<Guid?>(client.Id, client.Name))];
        // Uses the same client ids as _clientOptions, but its null entry is labelled as the "all
        // clients" filter.
        _filterClientOptions = [new(null, L["Filter_AllClients"]), .. clients
            .Select(client => new SelectOption<Guid?>(client.Id, client.Name))];
    }

    /// <summary>
    /// The second query argument is always null here.
    /// </summary>
    private async Task ApplyFiltersAsync() =>
        _shootings = await Repository.QueryAsync(
            _filterClientId, null, _filterState, _filterFrom, _filterTo);

    private async Task ResetFiltersAsync()
    {
        _filterClientId = null;
        _filterState = null;
        _filterFrom = null;
        _filterTo = null;
        await ApplyFiltersAsync();
    }

    /// <summary>
    /// A directly assigned client wins over the project's client; the result is null if neither is
    /// set.
    /// </summary>
    private static string? EffectiveClientName(Shooting shooting) =>
        shooting.Client?.Name ?? shooting.Project?.Client?.Name;

    private void BeginCreate()
    {
        _isNew = true;
        _editing = new Shooting
        {
            Title = string.Empty,
            State = ShootingState.Scheduled
        };
    }

    private void BeginEdit(Shooting shooting)
    {
        _isNew = false;
        // Copies the fields into a new instance, so edits to the draft do not change the listed
        // item until it is saved; the Project and Client navigation values are not copied.
        _editing = new Shooting
        {
            Id = shooting.Id,
            Title = shooting.Title,
            Description = shooting.Description,
            Location = shooting.Location,
            ProductionDate = shooting.ProductionDate,
            State = shooting.State,
            ProjectId = shooting.ProjectId,
            ClientId = shooting.ClientId,
            IsGeneral = shooting.IsGeneral,
            Created = shooting.Created,
            LastModified = shooting.LastModified
        };
    }

    private void CancelEdit() => _editing = null;

    private async Task SaveAsync()
    {
        // Repeats the CanSave check, so a call while the form is invalid does nothing.
        if (_editing is null || !CanSave)
        {
            return;
        }

        if (_isNew)
        {
            await Repository.AddAsync(_editing);
        }
        else
        {
            await Repository.UpdateAsync(_editing);
        }

        _editing = null;
        // Options are reloaded before the list is queried again, so their labels match the saved
        // data.
        await LoadOptionsAsync();
        await ApplyFiltersAsync();
        await SidebarCounts.RefreshAsync();
    }

    private async Task DeleteAsync(Shooting shooting)
    {
        // The dialog title is formatted with the shooting's title.
        var result = await Dialogs.ConfirmAsync(
            L["Confirm_DeleteTitle", shooting.Title],
            L["Confirm_DeleteText"],
            new ConfirmDialogOptions { Destructive = true });
        if (!result.Confirmed)
        {
            return;
        }

        // Runs only after confirmation; the option lists are not reloaded here.
        await Repository.DeleteAsync(shooting.Id);
        await ApplyFiltersAsync();
        await SidebarCounts.RefreshAsync();
    }
}

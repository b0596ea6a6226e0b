/*
 * Code-behind for a project list page that lets the user create, edit, delete and open projects.
 * LoadAsync refills both the project list and the client picker options. It runs on
 * initialization, after a successful save, after a confirmed delete, and when the notifier reports
 * a Projects change while no editor is open. Edits work on a copy held in _editing. Saving an
 * existing project goes through a concurrency check, and a changed client triggers a move of that
 * project's session folders. The notifier subscription made on initialization is removed in
 * Dispose.
 */
using BlazorBlueprint.Components;
using BlazorBlueprint.Primitives;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages.Library;

public partial class Projects : ComponentBase, IDisposable
{
    [Inject]
    private IProjectRepository Repository { get; set; } = null!;

    [Inject]
    private IClientRepository ClientRepository { get; set; } = null!;

    [Inject]
    private DialogService Dialogs { get; set; } = null!;

    [Inject]
    private ToastService Toasts { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private ICatalogNotifier Notifier { get; set; } = null!;

    [Inject]
    private IShootingFolderService Folders { get; set; } = null!;

    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = null!;

    private IReadOnlyList<Project> _projects = [];
    private IReadOnlyList<SelectOption<Guid?>> _clientOptions = [];

    /// <summary>
    /// Null means the editor is closed; otherwise it holds a detached copy, so cancelling leaves
    /// the listed project untouched.
    /// </summary>
    private Project? _editing;
    private bool _isNew;
    private bool CanSave => !string.IsNullOrWhiteSpace(_editing?.Title);

    // Client the edited project had before editing, to detect a move.
    private Guid? _editedFromClient;

    // Prevents a fast double-click from saving twice before the button
    // disables on the next render.
    private bool _saving;

    private void OpenDetail(Project project) =>
        Navigation.NavigateTo($"projects/{project.Id}");

    protected override async Task OnInitializedAsync()
    {
        // Live refresh: a sibling edited this collection.
        Notifier.Changed += OnCatalogChanged;
        await LoadAsync();
    }

    private void OnCatalogChanged(CatalogArea area)
    {
        // Changes that arrive while the editor is open are not reloaded here, so the list under
        // the editor is not replaced mid-edit.
        if (area == CatalogArea.Projects && _editing is null)
        {
            // The notifier event may be raised outside the renderer's context, so the reload and
            // re-render are dispatched through InvokeAsync.
            InvokeAsync(async () =>
            {
                await LoadAsync();
                StateHasChanged();
            });
        }
    }

    public void Dispose() => Notifier.Changed -= OnCatalogChanged;

    private async Task LoadAsync()
    {
        _projects = await Repository.GetAllAsync();
        // Clients for the editor's picker.
        var clients = await ClientRepository.GetAllAsync();
        _clientOptions = Pages.Library.Shootings.ClientOptions(clients, L);
    }

    private void BeginCreate()
    {
        _isNew = true;
        _editing = new Project { Title = string.Empty };
    }

    private void BeginEdit(Project project)
    {
        _isNew = false;
        // Only edits record this; new projects skip the move check below because _isNew is true.
        _editedFromClient = project.ClientId;
        // The copy includes ConcurrencyToken, so the update is checked against the version that
        // was loaded.
        _editing = new Project
        {
            Id = project.Id,
            Title = project.Title,
            Description = project.Description,
            ClientId = project.ClientId,
            Created = project.Created,
            LastModified = project.LastModified,
            ConcurrencyToken = project.ConcurrencyToken,
        };
    }

    private void CancelEdit() => _editing = null;

    private async Task SaveAsync()
    {
        // Also blocks a save whose title is empty or whitespace, since CanSave would be false.
        if (_saving || _editing is null || !CanSave)
        {
            return;
        }

        _saving = true;
        try
        {
            if (_isNew)
            {
                await Repository.AddAsync(_editing);
            }
            else if (!await ConcurrencyFeedback.TrySaveAsync(
                () => Repository.UpdateAsync(_editing),
                Toasts,
                L["Concurrency_ConflictMessage"],
                L["Concurrency_ConflictTitle"]))
            {
                // On a conflict the editor stays open with the user's values, and the list is not
                // reloaded.
                return;
            }

            // Moving to a different client: relocate the session folders
            // now. The edit itself is never rolled back over filesystem
            // trouble; the typed outcome is reported explicitly.
            if (!_isNew && _editedFromClient != _editing.ClientId)
            {
                // For example, a project moved from client A to client B, or from no client to B,
                // triggers this call; A to A skips it.
                var batch = await Folders.MoveManyToCurrentNamesAsync(projectId: _editing.Id);
                ShootingFolderFeedback.ReportBatch(Toasts, L, batch);
            }

            _editing = null;
            await LoadAsync();
        }
        finally
        {
            // Cleared in finally, so an exception or the conflict return still re-enables saving.
            _saving = false;
        }
    }

    private async Task DeleteAsync(Project project)
    {
        var result = await Dialogs.ConfirmAsync(
            L["Confirm_DeleteTitle", project.Title],
            L["Confirm_DeleteText"],
            new ConfirmDialogOptions
            {
                Destructive = true,
                ConfirmText = L["Action_Delete"],
                CancelText = L["Action_Cancel"],
            });
        // If the dialog is dismissed, nothing is deleted or reloaded.
        if (!result.Confirmed)
        {
            return;
        }

        await Repository.DeleteAsync(project.Id);
        await LoadAsync();
    }
}

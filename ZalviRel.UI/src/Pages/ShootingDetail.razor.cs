/*
 * Code-behind for a Blazor page that shows one shooting by its Id, lists its assets and lets the
 * user edit its fields, move it through lifecycle states, and open its assets in Capture One or
 * DaVinci Resolve. LoadAsync is the central refresh: it re-reads the shooting and its assets,
 * recomputes the allowed targets and default options, clears any open edit form and restarts both
 * folder watchers. Saving, transitions and editor launches reload through it when they complete
 * normally. The flag _editorBusy is shared state that blocks overlapping editor operations and
 * suppresses watcher relinks while one runs. Watcher callbacks marshal back onto the renderer with
 * InvokeAsync and check _disposed, because they can fire after the page is gone.
 */
using ZalviRel.Core.Enums;
using ZalviRel.Core.Lifecycle;
using ZalviRel.Core.Models;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Localization;
using Microsoft.AspNetCore.Components;
using BlazorBlueprint.Components;
using BlazorBlueprint.Primitives;
using Microsoft.Extensions.Localization;
using System.IO;

namespace ZalviRel.UI.Pages;

/// <summary>Shooting detail / edit page with the assets that belong to it.</summary>
public partial class ShootingDetail : IDisposable
{
    /// <summary>
    /// Stored version of the shooting. It stays null until loading finishes, and also when no
    /// shooting has this Id.
    /// </summary>
    private Shooting? _shooting;
    private IReadOnlyList<Asset> _assets = Array.Empty<Asset>();
    /// <summary>
    /// Separate working copy bound to the edit form. Null means the form is closed, and only
    /// SaveAsync writes it to the repository.
    /// </summary>
    private Shooting? _editing;
    private bool _loading = true;
    private bool _notFound;
    /// <summary>
    /// Lifecycle states reachable from the current state. Empty when the shooting does not exist.
    /// </summary>
    private IReadOnlyList<ShootingState> _allowedTargets = Array.Empty<ShootingState>();
    private bool _workingMoveEnabled;
    /// <summary>
    /// Passed to both editor OpenAsync calls to choose between sending all assets and sending only
    /// the keepers.
    /// </summary>
    private bool _includeAllAssets;
    /// <summary>
    /// True while an editor move or open runs. TransitionAsync, both open methods and both watcher
    /// callbacks do nothing while it is set.
    /// </summary>
    private bool _editorBusy;
    /// <summary>
    /// Latest progress report from CreateMoveProgress. It is reset to null when the operation ends.
    /// </summary>
    private WorkingMoveProgress? _moveProgress;
    private IReadOnlyList<SelectOption<Guid?>> _projectOptions = Array.Empty<SelectOption<Guid?>>();
    private IReadOnlyList<SelectOption<Guid?>> _clientOptions = Array.Empty<SelectOption<Guid?>>();

    /// <summary>Export watcher that relinks processed files while the shooting is In Edit.</summary>
    private IDisposable? _exportWatcher;

    /// <summary>Render watcher that relinks DaVinci Resolve renders while In Edit.</summary>
    private IDisposable? _renderWatcher;

    /// <summary>True once the component has been disposed (watcher callbacks race disposal).</summary>
    private bool _disposed;

    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;

    [Parameter]
    public Guid Id { get; set; }

    [Inject]
    private IShootingRepository Repository { get; set; } = null!;

    [Inject]
    private IProjectRepository ProjectRepository { get; set; } = null!;

    [Inject]
    private IClientRepository ClientRepository { get; set; } = null!;

    [Inject]
    private IAssetRepository AssetRepository { get; set; } = null!;

    [Inject]
    private ICaptureOneEditingService EditingService { get; set; } = null!;

    [Inject]
    private IDaVinciResolveEditingService ResolveService { get; set; } = null!;

    [Inject]
    private IEditorLauncher EditorLauncher { get; set; } = null!;

    [Inject]
    private ToastService Toasts { get; set; } = null!;

    [Inject]
    private DialogService Dialogs { get; set; } = null!;

    /// <summary>
    /// False both when no edit is open and when the title is empty or whitespace only.
    /// </summary>
    private bool CanSave => !string.IsNullOrWhiteSpace(_editing?.Title);

    /// <summary>Number of assets marked Selected.</summary>
    private int KeeperCount => _assets.Count(asset => asset.Selection == SelectionState.Selected);

    /// <summary>Number of video assets.</summary>
    private int VideoAssetCount => _assets.Count(asset => asset is Video);

    /// <summary>Number of video assets marked Selected.</summary>
    private int VideoKeeperCount => _assets.Count(asset => asset is Video && asset.Selection == SelectionState.Selected);

    /// <summary>
    /// Runs whenever parameters are set, so navigating to a different Id reloads the whole page
    /// state.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _loading = true;
        // Closes any open edit form, so a save or transition ends with the form closed.
        _editing = null;
        _shooting = await Repository.GetByIdAsync(Id);
        _notFound = _shooting is null;
        _allowedTargets = _shooting is null
            ? Array.Empty<ShootingState>()
            : ShootingLifecycle.AllowedTargets(_shooting.State);
        _assets = _shooting is null
            ? Array.Empty<Asset>()
            : await AssetRepository.QueryAsync(shootingId: Id);

        // The && short-circuits, so the service is only asked when the launcher is supported.
        _workingMoveEnabled = EditorLauncher.IsSupported && await EditingService.IsWorkingMoveEnabledAsync();

        // Default to sending every asset when nothing has been kept yet.
        _includeAllAssets = KeeperCount == 0;

        // Runs after the assets are loaded because the render watcher depends on VideoAssetCount.
        await ManageExportWatcherAsync();
        await ManageRenderWatcherAsync();
        _loading = false;
    }

    /// <summary>
    /// Starts (or stops) the watcher that relinks exports while the shooting is in edit.
    /// </summary>
    private async Task ManageExportWatcherAsync()
    {
        // The previous watcher is disposed on every load before a new one may start, so repeated
        // loads never stack watchers, and leaving InEdit stops it.
        _exportWatcher?.Dispose();
        _exportWatcher = null;
        if (_shooting?.State != ShootingState.InEdit || !EditorLauncher.IsSupported)
        {
            return;
        }

        // One relink runs before watching starts, so exports that already exist are linked without
        // waiting for a change event.
        await RelinkExportsAsync();

        _exportWatcher = await EditingService.WatchExportsAsync(Id, OnExportsChanged);
    }

    /// <summary>Relinks exports again after a change (debounced by the watcher).</summary>
    private void OnExportsChanged()
    {
        // The watcher may call back off the renderer's context, so the work is queued with
        // InvokeAsync and not awaited.
        _ = InvokeAsync(async () =>
        {
            // A change that arrives while busy or after disposal is dropped, and nothing relinks
            // again until another change arrives.
            if (_disposed || _editorBusy)
            {
                return;
            }

            await RelinkExportsAsync();
            StateHasChanged();
        });
    }

    private async Task RelinkExportsAsync()
    {
        try
        {
            // Assets are re-queried only when something was linked. For example, a return of 3
            // re-reads the list, while 0 keeps the current one.
            if (await EditingService.LinkExportsAsync(Id) > 0)
            {
                _assets = await AssetRepository.QueryAsync(shootingId: Id);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Folder access hiccup — the next change will retry.
        }
    }

    /// <summary>
    /// Starts (or stops) the watcher that relinks DaVinci Resolve renders while the shooting is
    /// in edit and contains video assets.
    /// </summary>
    private async Task ManageRenderWatcherAsync()
    {
        _renderWatcher?.Dispose();
        _renderWatcher = null;
        // In addition to the export conditions, a shooting with zero video assets gets no render
        // watcher.
        if (_shooting?.State != ShootingState.InEdit || !EditorLauncher.IsSupported || VideoAssetCount == 0)
        {
            return;
        }

        await RelinkRendersAsync();

        _renderWatcher = await ResolveService.WatchRendersAsync(Id, OnRendersChanged);
    }

    /// <summary>Relinks renders again after a change (debounced by the watcher).</summary>
    private void OnRendersChanged()
    {
        _ = InvokeAsync(async () =>
        {
            if (_disposed || _editorBusy)
            {
                return;
            }

            await RelinkRendersAsync();
            StateHasChanged();
        });
    }

    private async Task RelinkRendersAsync()
    {
        try
        {
            if (await ResolveService.LinkRendersAsync(Id) > 0)
            {
                _assets = await AssetRepository.QueryAsync(shootingId: Id);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Folder access hiccup — the next change will retry.
        }
    }

    /// <summary>
    /// A client set directly on the shooting wins over the project's client. The result is null
    /// when neither exists.
    /// </summary>
    private static string? EffectiveClientName(Shooting shooting) =>
        shooting.Client?.Name ?? shooting.Project?.Client?.Name;

    /// <summary>
    /// Ignored while an editor operation runs. Only the step from InEdit to Ingested has side
    /// effects beyond the state change.
    /// </summary>
    private async Task TransitionAsync(ShootingState target)
    {
        if (_shooting is null || _editorBusy)
        {
            return;
        }

        // Leaving edit: warn when nothing was exported, then move the assets back to the library.
        if (_shooting.State == ShootingState.InEdit && target == ShootingState.Ingested)
        {
            // Capture One exports are checked first. Resolve renders are checked only if there are
            // none and the shooting has videos.
            bool hasExports;
            try
            {
                hasExports = await EditingService.HasExportsAsync(Id);
                if (!hasExports && VideoAssetCount > 0)
                {
                    // A shooting can finish entirely in Resolve — any export or render counts.
                    hasExports = await ResolveService.HasRendersAsync(Id);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                hasExports = true; // cannot verify — do not ask
            }

            if (!hasExports)
            {
                // If the user cancels, the method returns and the state stays InEdit.
                var hint = await Dialogs.ConfirmAsync(
                    L["Editing_NoExportsTitle"],
                    L["Editing_NoExportsText"]);
                if (!hint.Confirmed)
                {
                    return;
                }
            }

            _editorBusy = true;
            try
            {
                // If the move fails, a toast is shown and the method returns before the state
                // changes. The finally block still clears the busy flag and progress.
                await EditingService.MoveBackToLibraryAsync(Id, CreateMoveProgress());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Toasts.Error(L["Editing_MoveBackFailed"], L["Editing_CardTitle"]);
                return;
            }
            finally
            {
                _editorBusy = false;
                _moveProgress = null;
            }
        }

        // MoveTo changes the in-memory shooting. It is then persisted, and the reload restarts or
        // stops the watchers for the new state.
        ShootingLifecycle.MoveTo(_shooting, target);
        await Repository.UpdateAsync(_shooting);
        await LoadAsync();
    }

    private async Task OpenInCaptureOneAsync()
    {
        if (_shooting is null || _editorBusy)
        {
            return;
        }

        _editorBusy = true;
        try
        {
            // Any status other than the two handled ones shows no toast.
            var result = await EditingService.OpenAsync(Id, _includeAllAssets, CreateMoveProgress());
            switch (result.Status)
            {
                case CaptureOneOpenStatus.LaunchFailed:
                    Toasts.Error(L["Editing_LaunchFailed"], L["Editing_CardTitle"]);
                    break;
                case CaptureOneOpenStatus.TemplateMissing:
                    Toasts.Error(L["Editing_TemplateMissing"], L["Editing_CardTitle"]);
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Toasts.Error(L["Editing_OpenFailed"], L["Editing_CardTitle"]);
        }
        finally
        {
            _editorBusy = false;
            _moveProgress = null;
        }

        // Reloads even after a failure, so the asset list reflects any files that were already
        // moved.
        await LoadAsync();
    }

    private async Task OpenInResolveAsync()
    {
        if (_shooting is null || _editorBusy)
        {
            return;
        }

        _editorBusy = true;
        try
        {
            // Unlike the Capture One path, there is no progress reporter and no catch. An
            // exception skips the reload, but the finally block still clears _editorBusy.
            var result = await ResolveService.OpenAsync(Id, _includeAllAssets);
            switch (result.Status)
            {
                case DaVinciResolveOpenStatus.NotRunning:
                    Toasts.Error(L["Resolve_NotRunning"], L["Resolve_CardTitle"]);
                    break;
                case DaVinciResolveOpenStatus.ScriptingUnavailable:
                    Toasts.Error(L["Resolve_ScriptingUnavailable"], L["Resolve_CardTitle"]);
                    break;
                case DaVinciResolveOpenStatus.BridgeError:
                    Toasts.Error(L["Resolve_BridgeError"], L["Resolve_CardTitle"]);
                    break;
            }
        }
        finally
        {
            _editorBusy = false;
        }

        await LoadAsync();
    }

    /// <summary>Progress reporter refreshing the page while assets move to the working root.</summary>
    private Progress<WorkingMoveProgress> CreateMoveProgress()
    {
        // Each report stores the latest value and queues a re-render, so the page shows the move
        // progress live.
        return new Progress<WorkingMoveProgress>(progress =>
        {
            _moveProgress = progress;
            _ = InvokeAsync(StateHasChanged);
        });
    }

    private async Task BeginEdit()
    {
        if (_shooting is null)
        {
            return;
        }

        await LoadOptionsAsync();
        // A field-by-field copy, so typing in the form leaves _shooting untouched until save.
        // CancelEdit just drops the copy.
        _editing = new Shooting
        {
            Id = _shooting.Id,
            Title = _shooting.Title,
            Description = _shooting.Description,
            Location = _shooting.Location,
            ProductionDate = _shooting.ProductionDate,
            State = _shooting.State,
            ProjectId = _shooting.ProjectId,
            ClientId = _shooting.ClientId,
            Created = _shooting.Created,
            LastModified = _shooting.LastModified,
        };
    }

    /// <summary>Loads the selectable projects and clients for the (optional) assignment selects.</summary>
    private async Task LoadOptionsAsync()
    {
        var projects = await ProjectRepository.GetAllAsync();
        // A leading null option stands for "no project", which lets the assignment be cleared. The
        // clients list below follows the same pattern.
        _projectOptions = new[] { new SelectOption<Guid?>(null!, L["Option_NoProject"]) }
            .Concat(projects.Select(project => new SelectOption<Guid?>(project.Id, project.Title)))
            .ToList();

        var clients = await ClientRepository.GetAllAsync();
        _clientOptions = new[] { new SelectOption<Guid?>(null!, L["Option_NoClient"]) }
            .Concat(clients.Select(client => new SelectOption<Guid?>(client.Id, client.Name)))
            .ToList();
    }

    private void CancelEdit()
    {
        _editing = null;
    }

    private async Task SaveAsync()
    {
        if (_editing is null || !CanSave)
        {
            return;
        }

        // The edited copy is persisted as a whole, and the reload then replaces _shooting and
        // closes the form.
        await Repository.UpdateAsync(_editing);
        await LoadAsync();
    }

    /// <summary>Stops the watchers when the page is left.</summary>
    public void Dispose()
    {
        // The flag is set first, so callbacks already queued through InvokeAsync return without
        // relinking.
        _disposed = true;
        _exportWatcher?.Dispose();
        _renderWatcher?.Dispose();
    }
}

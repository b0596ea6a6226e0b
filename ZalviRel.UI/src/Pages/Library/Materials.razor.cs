/*
 * Lists the shared materials from the repository, grouped by kind, and lets the user add local
 * files or move one to the bin. The list loads once on initialization and again whenever the
 * catalog notifier reports a change in the materials area. After that reload, and after an add,
 * the optional library is asked to sync this device. Adding and binning share one busy flag, so
 * they never overlap.
 */
using System.Net.Http;
using BlazorBlueprint.Components;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Materials;
using ZalviRel.Core.Materials;
using ZalviRel.Core.Models.Materials;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Storage;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages.Library;

/// <summary>
/// Library → <b>Materials</b>. The shared assets, grouped by kind. Adding one
/// here keeps a copy on this device and reports where each one stands.
/// </summary>
public partial class Materials : ComponentBase, IDisposable
{
    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;
    [Inject] private IMaterialRepository MaterialRepository { get; set; } = default!;
    /// <summary>
    /// Resolved with GetService instead of injected, so it stays null when nothing is registered
    /// and the page still lists materials without offering adds.
    /// </summary>
    private IMaterialLibrary? Library { get; set; }
    private IFilePicker? Picker { get; set; }
    [Inject] private ICatalogNotifier Notifier { get; set; } = default!;
    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Inject] private DialogService Dialogs { get; set; } = default!;
    [Inject] private ToastService Toasts { get; set; } = default!;

    private IReadOnlyList<Material> _materials = Array.Empty<Material>();
    private bool _loading = true;
    /// <summary>
    /// Set while an add or a bin move runs. Both methods return early while it is set, so repeated
    /// clicks are ignored.
    /// </summary>
    private bool _busy;

    private bool CanAdd => Library is not null && Picker is { IsSupported: true };

    protected override async Task OnInitializedAsync()
    {
        Library = Services.GetService<IMaterialLibrary>();
        Picker = Services.GetService<IFilePicker>();
        // Paired with the unsubscribe in Dispose. Without it, the notifier would keep calling into
        // a page that has gone away.
        Notifier.Changed += OnCatalogChanged;
        await LoadAsync();
        _loading = false;
    }

    public void Dispose() => Notifier.Changed -= OnCatalogChanged;

    /// <summary>
    /// Builds a new list on each call from whatever the last load stored.
    /// </summary>
    private IReadOnlyList<Material> Of(MaterialKind kind) => [.. _materials.Where(material => material.Kind == kind)];

    private async Task LoadAsync()
    {
        try
        {
            _materials = await MaterialRepository.GetAllAsync(cancellationToken: default);
        }
        catch (HttpRequestException)
        {
            // A failed fetch leaves an empty list instead of letting the exception escape
            // initialization or the change handler.
            _materials = [];
        }
    }

    private void OnCatalogChanged(CatalogArea area)
    {
        if (area != CatalogArea.Materials)
        {
            return;
        }

        // The event may be raised off the render thread, so the work is marshalled through
        // InvokeAsync. The list is rendered before the sync, so it doesn't wait on the device
        // copy.
        _ = InvokeAsync(async () => { await LoadAsync(); StateHasChanged(); await RefreshLocalStateAsync(); });
    }

    /// <summary>Reads onto this device anything added elsewhere.</summary>
    private async Task RefreshLocalStateAsync()
    {
        if (Library is null)
        {
            return;
        }

        try { await Library.SyncAsync(); }
        catch (Exception ex) when (ex is IOException or HttpRequestException) { }

        StateHasChanged();
    }

    private async Task AddAsync(MaterialKind kind)
    {
        if (_busy || Library is null || Picker is null)
        {
            return;
        }

        IReadOnlyList<string> paths = await Picker.PickFilesAsync(
            L["Materials_PickTitleFormat", KindLabel(kind)],
            MaterialDefaults.Extensions(kind));
        // When the picker returns nothing, the method exits before the busy flag is ever set.
        if (paths.Count == 0)
        {
            return;
        }

        _busy = true;
        try
        {
            IReadOnlyList<MaterialAddResult> results = await Library.AddAsync(kind, paths);
            Report(results);
            await LoadAsync();
        }
        finally { _busy = false; }

        // Runs after the busy flag is cleared and outside the try, so it is skipped if the add
        // throws.
        await RefreshLocalStateAsync();
    }

    private void Report(IReadOnlyList<MaterialAddResult> results)
    {
        // AlreadyThere counts as added, so picking files that are already present still shows
        // the success toast.
        int added = results.Count(result => result.Status is MaterialAddStatus.Added or MaterialAddStatus.AlreadyThere);
        int unsupported = results.Count(result => result.Status == MaterialAddStatus.WrongKind);
        int wrongKind = results.Count(result => result.Status == MaterialAddStatus.WrongKind);

        // Any NoCloud result takes precedence over the summary. For example, two Added and one
        // AlreadyThere make added 3, which equals the count, so the success toast shows 3.
        if (results.Any(result => result.Status == MaterialAddStatus.NoCloud))
        {
            Toasts.Warning(L["Materials_NoCloud"], L["Nav_Materials"]);
        }
        else if (added == results.Count)
        {
            Toasts.Success(L["Materials_AddedFormat", added], L["Nav_Materials"]);
        }
        else
        {
            Toasts.Warning(L["Materials_AddResultFormat", added, unsupported, results.Count - added - unsupported], L["Nav_Materials"]);
        }

        // Shown as a second toast, in addition to whichever summary toast was chosen above.
        if (wrongKind > 0)
        {
            Toasts.Warning(L["Materials_WrongKindFormat", wrongKind], L["Nav_Materials"]);
        }
    }

    private async Task MoveToBinAsync(Material material)
    {
        if (_busy)
        {
            return;
        }

        DialogResult result = await Dialogs.ConfirmAsync(
            L["Materials_MoveToBinTitleFormat", material.FileName],
            L["Materials_MoveToBinConfirm"],
            new ConfirmDialogOptions { ConfirmText = L["Materials_MoveToBin"], CancelText = L["Action_Cancel"] });
        if (!result.Confirmed)
        {
            return;
        }

        _busy = true;
        try
        {
            await MaterialRepository.TrashAsync(material.Id);
            Toasts.Success(L["Materials_MovedToBinFormat", material.FileName], L["Nav_Materials"]);
            // The list is reloaded only after a successful trash. On an HTTP failure the list
            // stays as it was and an error toast appears.
            await LoadAsync();
        }
        catch (HttpRequestException)
        {
            Toasts.Error(L["Catalog_UnreachableTitle"], L["Nav_Materials"]);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// The kind's enum name is appended to the key prefix, so each member needs a matching string
    /// resource.
    /// </summary>
    private string KindLabel(MaterialKind kind) => L[$"Materials_Kind{kind}"].Value;

    private string KindHint(MaterialKind kind) => L[$"Materials_Hint{kind}"].Value;
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BlazorBlueprint.Primitives;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages.Library;

/// <summary>
/// Detail page for a single project. Project master-data card first, then
/// the project's shootings (each linking into the Shootings master-data
/// page). Shooting creation is inline.
/// </summary>
public partial class ProjectDetail : ComponentBase
{
    // Page/limit the asset list so a huge project can't stall the UI.
    private const int PageSize = 500;

    [Parameter] public Guid Id { get; set; }

    [Inject] private IProjectRepository Repository { get; set; } = null!;

    [Inject] private IShootingRepository ShootingRepository { get; set; } = null!;

    [Inject] private IAssetRepository AssetRepository { get; set; } = null!;

    [Inject] private IClientRepository ClientRepository { get; set; } = null!;

    [Inject] private ICatalogNotifier Notifier { get; set; } = null!;

    [Inject] private NavigationManager Navigation { get; set; } = null!;

    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;

    private IReadOnlyList<Shooting> _shootings = Array.Empty<Shooting>();
    private IReadOnlyList<Asset> _assets = Array.Empty<Asset>();
    private int _assetLimit = PageSize;

    private Project? _project;
    private bool _notFound;
    private int _assetTotal;

    // Inline "add shooting" UI state.
    private Shooting? _newShooting;
    private IReadOnlyList<SelectOption<Guid?>> _newShootingClientOptions = Array.Empty<SelectOption<Guid?>>();
    private bool _saving;

    private bool CanSaveNewShooting => !string.IsNullOrWhiteSpace(_newShooting?.Title);

    // True when the project has more assets than are currently loaded.
    private bool HasMoreAssets => _assetTotal > _assets.Count;

    protected override async Task OnParametersSetAsync()
    {
        // Reset inline-add state when navigating between projects.
        _newShooting = null;
        // The limit is reset with the other per-project state, so a new Id starts again at one
        // page instead of inheriting an enlarged limit.
        _assetLimit = PageSize;

        _project = await Repository.GetByIdAsync(Id);
        _notFound = _project is null;
        // On a missing project, the lists and total are cleared so nothing from a previously shown
        // project survives behind the not-found message.
        if (_project is null)
        {
            _shootings = Array.Empty<Shooting>();
            _assets = Array.Empty<Asset>();
            _assetTotal = 0;
            return;
        }

        _shootings = await ShootingRepository.QueryAsync(projectId: Id);

        await LoadAssetsAsync();
    }

    private async Task LoadAssetsAsync()
    {
        _assets = await AssetRepository.QueryAsync(new AssetQuery
        {
            ProjectId = Id,
            ExcludeTrashed = true,
            Limit = _assetLimit,
        });

        // When the page came back short of the limit, the loaded count is
        // the total; otherwise ask the repository for the full count.
        _assetTotal = _assets.Count < _assetLimit
            ? _assets.Count
            : await AssetRepository.CountAsync(new AssetQuery { ProjectId = Id, ExcludeTrashed = true });
    }

    // Loads the next PageSize worth of assets for this project.
    private async Task LoadMoreAssetsAsync()
    {
        // Growing the limit re-queries from the start rather than fetching only the next page, so
        // _assets is replaced wholesale. With PageSize 500, the second click asks for 1000 rows.
        _assetLimit += PageSize;
        await LoadAssetsAsync();
    }

    private async Task BeginCreateShootingAsync()
    {
        IReadOnlyList<Client> clients = await ClientRepository.GetAllAsync();
        _newShootingClientOptions = Pages.Library.Shootings.ClientOptions(clients, L);
        _newShooting = new Shooting { Title = string.Empty, ProjectId = Id };
    }

    private void CancelCreateShooting()
    {
        _newShooting = null;
    }

    private async Task SaveNewShootingAsync()
    {
        // Guards against a second click while AddAsync is still pending; the flag is cleared in
        // finally so a throwing save doesn't leave the button disabled.
        if (_saving)
        {
            return;
        }

        _saving = true;
        try
        {
            if (_newShooting is null || !CanSaveNewShooting)
            {
                return;
            }

            // Trimming happens only after CanSaveNewShooting has rejected whitespace-only titles,
            // so the stored title is never empty.
            _newShooting.Title = _newShooting.Title.Trim();
            await ShootingRepository.AddAsync(_newShooting);

            _newShooting = null;
            // The list is reloaded from the repository rather than appending _newShooting, so its
            // order and contents match what QueryAsync returns.
            _shootings = await ShootingRepository.QueryAsync(projectId: Id);
        }
        finally
        {
            _saving = false;
        }
    }

    private void GoToIngest()
    {
        Navigation.NavigateTo("ingest");
    }
}

/*
 * Loads one client by the Id parameter and, when it exists, that client's projects, shootings and
 * assets into fields used for rendering; an unknown Id sets the not-found flag and empties all
 * three lists.
 */
using ZalviRel.Core.Enums;
using ZalviRel.Core.Models;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages;

public partial class ClientDetail : ComponentBase
{
    [Parameter] public Guid Id { get; set; }

    [Inject] private IClientRepository Repository { get; set; } = null!;
    [Inject] private IProjectRepository ProjectRepository { get; set; } = null!;
    [Inject] private IShootingRepository ShootingRepository { get; set; } = null!;
    [Inject] private IAssetRepository AssetRepository { get; set; } = null!;
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;

    private Client? _client;
    private IReadOnlyList<Project> _projects = Array.Empty<Project>();
    private IReadOnlyList<Shooting> _shootings = Array.Empty<Shooting>();
    private IReadOnlyList<Asset> _assets = Array.Empty<Asset>();
    private bool _notFound;

    protected override async Task OnParametersSetAsync()
    {
        // Runs again whenever parameters change, so navigating between clients reloads everything
        // for the new Id.
        _client = await Repository.GetByIdAsync(Id);
        _notFound = _client is null;

        if (_client is null)
        {
            // Resetting here keeps a previously loaded client's lists from lingering after
            // navigation to an unknown Id.
            _projects = Array.Empty<Project>();
            _shootings = Array.Empty<Shooting>();
            _assets = Array.Empty<Asset>();
            return;
        }

        // Projects are fetched in full and filtered in memory, while shootings and assets are
        // filtered by clientId inside the repository query.
        var projects = await ProjectRepository.GetAllAsync();
        _projects = projects
            .Where(project => project.ClientId == Id)
            .ToList();

        var shootings = await ShootingRepository.QueryAsync(clientId: Id);
        _shootings = shootings;

        var assets = await AssetRepository.QueryAsync(clientId: Id);
        _assets = assets;
    }
}

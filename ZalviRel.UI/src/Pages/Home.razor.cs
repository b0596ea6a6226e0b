/*
 * Loads the home page's summary figures once, during initialization: client, project and asset
 * counts come from their repositories, and a single fetch of all shootings yields a total, a tally
 * per state and a short list of recent ones. The nullable counts stay null until their awaits
 * complete.
 */
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages;

public partial class Home
{
    private const int RecentShootingsLimit = 5;

    private int? _clientCount;
    private int? _projectCount;
    private int? _shootingCount;
    private int? _assetCount;
    /// <summary>
    /// Holds only states that occur among the loaded shootings, so StateCount falls back to zero
    /// for the others.
    /// </summary>
    private IReadOnlyDictionary<ShootingState, int> _shootingsByState = new Dictionary<ShootingState, int>();
    private IReadOnlyList<Shooting> _recentShootings = Array.Empty<Shooting>();

    [Inject] private IClientRepository ClientRepository { get; set; } = default!;
    [Inject] private IProjectRepository ProjectRepository { get; set; } = default!;
    [Inject] private IShootingRepository ShootingRepository { get; set; } = default!;
    [Inject] private IAssetRepository AssetRepository { get; set; } = default!;
    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        _clientCount = await ClientRepository.CountAsync();
        _projectCount = await ProjectRepository.CountAsync();
        _assetCount = await AssetRepository.CountAsync(new AssetQuery());

        var shootings = await ShootingRepository.GetAllAsync();
        _shootingCount = shootings.Count;
        _shootingsByState = shootings
            .GroupBy(shooting => shooting.State)
            .ToDictionary(group => group.Key, group => group.Count());
        // General shootings are skipped; if eight others exist, only the five with the latest
        // LastModified remain.
        _recentShootings = shootings
            .Where(shooting => !shooting.IsGeneral)
            .OrderByDescending(shooting => shooting.LastModified)
            .Take(RecentShootingsLimit)
            .ToList();
    }

    private int StateCount(ShootingState state) => _shootingsByState.GetValueOrDefault(state);

    /// <summary>
    /// A client set directly on the shooting wins; otherwise the project's client is used, and null
    /// results when neither exists.
    /// </summary>
    private static string? EffectiveClientName(Shooting shooting) =>
        shooting.Client?.Name ?? shooting.Project?.Client?.Name;
}

/*
 * Holds the sidebar's counts and raises Changed after each reload so the view can read them again.
 * RefreshAsync queries all five counts at once and assigns them only after every query has
 * completed. The catalog notifier, subscribed in the constructor, triggers a full refresh for
 * client, project, shooting and upload changes, and only the unassigned count for asset changes.
 * Upload and unassigned counts of zero are stored as null rather than 0, while clients, projects
 * and shootings keep a zero. Dispose unsubscribes from the notifier.
 */
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Enums;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;

namespace ZalviRel.UI.Services.Jobs;

/// <summary>
/// The sidebar's object counts: clients, projects, shootings and the badges.
/// Two badges — "Uploads" (files landed, awaiting import) and "Unassigned"
/// (assets not yet assigned) — follow real background work.
/// </summary>
public sealed class SidebarCounts : IDisposable
{
    private readonly IClientRepository _clientRepository;
    private readonly IProjectRepository _projectRepository;
    private readonly IShootingRepository _shootingRepository;
    private readonly IUploadRepository _uploadRepository;
    private readonly IAssetRepository _assetRepository;
    private readonly ICatalogNotifier _notifier;

    public SidebarCounts(
        IClientRepository clientRepository,
        IProjectRepository projectRepository,
        IShootingRepository shootingRepository,
        IUploadRepository uploadRepository,
        IAssetRepository assetRepository,
        ICatalogNotifier notifier)
    {
        _clientRepository = clientRepository;
        _projectRepository = projectRepository;
        _shootingRepository = shootingRepository;
        _uploadRepository = uploadRepository;
        _assetRepository = assetRepository;
        _notifier = notifier;
        // The handler stays attached until Dispose, so an instance that is never disposed keeps
        // receiving catalog events.
        _notifier.Changed += OnCatalogChanged;
    }

    /// <summary>Null while the first figures are still loading.</summary>
    public int? Clients { get; private set; }

    public int? Projects { get; private set; }

    public int? Shootings { get; private set; }

    public int? Uploads { get; private set; }

    public int? Unassigned { get; private set; }

    public event Action? Changed;

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // All five queries start before any is awaited, so they run concurrently.
        var clientsTask = _clientRepository.CountAsync(cancellationToken);
        var projectsTask = _projectRepository.CountAsync(cancellationToken);
        var shootingsTask = _shootingRepository.CountAsync(cancellationToken);
        var uploadsTask = _uploadRepository.CountReceivedAsync(cancellationToken);
        var unassignedTask = CountUnassignedAsync(cancellationToken);

        // If any query fails, the exception is thrown here. No property is updated and Changed is
        // not raised.
        await Task.WhenAll(
            clientsTask, projectsTask, shootingsTask, uploadsTask, unassignedTask);

        Clients = await clientsTask;
        Projects = await projectsTask;
        Shootings = await shootingsTask;
        var uploads = await uploadsTask;
        // For example, 3 received uploads are stored as 3, and 0 are stored as null.
        Uploads = uploads != 0 ? uploads : null;
        Unassigned = await unassignedTask;

        Changed?.Invoke();
    }

    private async Task RefreshUnassignedAsync(CancellationToken cancellationToken = default)
    {
        // Only this figure is reloaded, but Changed is still raised.
        Unassigned = await CountUnassignedAsync(cancellationToken);

        Changed?.Invoke();
    }

    /// <summary>
    /// The query counts assets with no assignment that are neither discarded nor trashed. A count
    /// of 12 returns 12, and a count of 0 returns null.
    /// </summary>
    private async Task<int?> CountUnassignedAsync(CancellationToken cancellationToken) =>
        await _assetRepository.CountAsync(
            new AssetQuery
            {
                Unassigned = true,
                ExcludeDiscarded = true,
                ExcludeTrashed = true,
            },
            cancellationToken) is var count && count != 0 ? count : null;

    /// <summary>
    /// Because the handler is async void, every awaited refresh is wrapped in a catch so no
    /// exception escapes it. Areas not listed are ignored.
    /// </summary>
    private async void OnCatalogChanged(CatalogArea area)
    {
        if (area is CatalogArea.Clients or CatalogArea.Projects or CatalogArea.Shootings
            or CatalogArea.Uploads)
        {
            try
            {
                await RefreshAsync();
            }
            catch
            {
                // A failed count refresh must not break the pages that caused it.
            }
        }
        else if (area == CatalogArea.Assets)
        {
            try
            {
                await RefreshUnassignedAsync();
            }
            catch
            {
                // A failed count refresh must not break the pages that caused it.
            }
        }
    }

    public void Dispose() => _notifier.Changed -= OnCatalogChanged;
}

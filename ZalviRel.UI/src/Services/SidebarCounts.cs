using ZalviRel.Interfaces.Repositories;

namespace ZalviRel.UI.Services;

/// <summary>
/// Cached entity counts for the sidebar badges. Changed fires after every counting pass,
/// so listeners can refresh their bindings once the new counts are in place.
/// </summary>
public sealed class SidebarCounts
{
    private readonly IClientRepository clientRepository;
    private readonly IProjectRepository projectRepository;
    private readonly IShootingRepository shootingRepository;

    public SidebarCounts(IClientRepository clientRepository, IProjectRepository projectRepository, IShootingRepository shootingRepository)
    {
        this.clientRepository = clientRepository;
        this.projectRepository = projectRepository;
        this.shootingRepository = shootingRepository;
    }

    public event Action? Changed;

    /// <summary>
    /// Null until the first RefreshAsync has counted that entity.
    /// </summary>
    public int? Clients { get; private set; }

    public int? Projects { get; private set; }

    public int? Shootings { get; private set; }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Counts run one after another. If one throws or is cancelled, earlier properties keep
        // their new values, later ones keep the old, and Changed is not raised.
        Clients = await clientRepository.CountAsync(cancellationToken);
        Projects = await projectRepository.CountAsync(cancellationToken);
        Shootings = await shootingRepository.CountAsync(cancellationToken);
        Changed?.Invoke();
    }
}

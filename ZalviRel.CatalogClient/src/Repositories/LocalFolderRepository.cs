using ZalviRel.Interfaces.Repositories;

namespace ZalviRel.CatalogClient.Repositories;

/// <summary>The library's folders on this machine, as its settings name them.</summary>
public sealed class LocalFolderRepository(ISettingsRepository settings) : ILocalFolderRepository
{
    /// <inheritdoc />
    public Task<IReadOnlyList<string>> GetLocationsAsync(Guid hostId, CancellationToken cancellationToken = default) =>
        settings.GetLibraryRootsAsync(cancellationToken);
}

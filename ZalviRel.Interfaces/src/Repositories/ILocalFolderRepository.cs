namespace ZalviRel.Interfaces.Repositories;

/// <summary>The folders on this machine that the library's files live in.</summary>
public interface ILocalFolderRepository
{
    /// <summary>The library's roots on this machine, the primary one first; <see cref="Guid.Empty"/> asks for this machine's.</summary>
    Task<IReadOnlyList<string>> GetLocationsAsync(Guid hostId, CancellationToken cancellationToken = default);
}

namespace ZalviRel.Interfaces.Storage;

/// <summary>
/// Soft-deletes assets without touching any file: the recycle bin still reads dimensions, capture data
/// and derivatives from the catalog (the row is the record).
/// Removing the bytes is what empties a bin, and is not done here.
/// </summary>
public interface IAssetTrashService
{
    /// <summary>Trashes the given assets; returns how many rows changed (trashing a trashed asset changes none).</summary>
    Task<int> TrashAsync(IReadOnlyCollection<Guid> assetIds, CancellationToken cancellationToken = default);
}

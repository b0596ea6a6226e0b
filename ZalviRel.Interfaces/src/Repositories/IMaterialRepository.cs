using ZalviRel.Core.Enums.Materials;
using ZalviRel.Core.Models.Materials;

namespace ZalviRel.Interfaces.Repositories;

/// <summary>
/// The material library — the host's overlays, backdrops and LUTs. Each row is told apart by
/// its <see cref="Material.Kind"/>; the DB never learns anything about the bytes, so the file paths
/// here are relative to the catalog's own material folder, and <see cref="DeleteAsync"/> names the
/// file a caller should have the store remove.
/// </summary>
public interface IMaterialRepository
{
    /// <summary>Every material, oldest first — the folder's own order.</summary>
    Task<IReadOnlyList<Material>> GetAllAsync(bool includeTrashed = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// The material of that kind whose bytes hash to the given value, or <c>null</c> when there is none.
    /// </summary>
    Task<Material?> GetByHashAsync(MaterialKind kind, string contentHash, CancellationToken cancellationToken = default);

    /// <summary>
    /// Records a material the caller has already written into the folder, and returns the stored row.
    /// </summary>
    Task<Material> AddAsync(Material material, CancellationToken cancellationToken = default);

    /// <summary>
    /// Moves a material into the bin. Nothing checks that a shooting still uses it — which is why the bin
    /// exists.
    /// </summary>
    Task TrashAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Pulls a material back out of the bin.</summary>
    Task RestoreAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a material row and returns its <b>file name</b>, so the caller can remove the file with
    /// <c>IMaterialStore.DeleteAsync</c>.
    /// </summary>
    Task<string> DeleteAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes every material in the bin whose trashing is strictly older than <paramref name="cutoff"/>
    /// (UTC) and returns the file names the caller should have the store remove.
    /// </summary>
    Task<IReadOnlyList<string>> DeleteTrashedBeforeAsync(DateTime cutoff, CancellationToken cancellationToken = default);
}

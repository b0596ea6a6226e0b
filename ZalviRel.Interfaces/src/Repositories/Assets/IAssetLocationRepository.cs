using static ZalviRel.Core.Catalog.CatalogRequests;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Assets;

namespace ZalviRel.Interfaces.Repositories.Assets;

/// <summary>
/// An asset's whereabouts — where its bytes live, where the archive holds them, the edited version,
/// and the move-and-relocate repair.
/// </summary>
public interface IAssetLocationRepository
{
    /// <summary>Accepted assets whose bytes live at the given location. Drives the host's startup archive-copy recovery.</summary>
    Task<IReadOnlyList<Asset>> GetByStorageLocationAsync(StorageLocation storageLocation, CancellationToken cancellationToken = default);

    /// <summary>Records the given location for an asset's bytes and clears any archive state.</summary>
    Task SetStorageLocationAsync(Guid assetId, StorageLocation location, CancellationToken cancellationToken = default);

    /// <summary>
    /// Records an archive transition: <paramref name="location"/> and, inseparable from it,
    /// <paramref name="archiveTargetId"/> — the library-object id while archived, the remote-machine
    /// target id while remote, null otherwise.
    /// </summary>
    Task SetArchiveStateAsync(Guid assetId, StorageLocation location, Guid? archiveTargetId, CancellationToken cancellationToken = default);

    /// <summary>Sets or clears the edited version of an original; the original itself is never changed.</summary>
    Task SetEditedVersionAsync(Guid assetId, string? editedContentHash, string? editedRelativePath, CancellationToken cancellationToken = default);

    /// <summary>Renames a shooting's relative folder: <paramref name="oldFolder"/> itself and every sub-folder beneath it. Returns the asset rows changed.</summary>
    Task<int> MoveRelativeFolderAsync(Guid shootingId, string oldFolder, string newFolder, CancellationToken cancellationToken = default);

    /// <summary>Moves the given assets to a shooting as one operation. Batched counterpart of per-asset relocation.</summary>
    Task SetShootingAsync(IReadOnlyCollection<Guid> assetIds, Guid shootingId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Re-points an asset (and its edited version, if it owns one) at its new home after the host moves
    /// the file, optionally reassigning it to another shooting. Only the storage columns change.
    /// </summary>
    Task RelocateAsync(
        Guid assetId,
        Guid shootingId,
        string fileName,
        string relativePath,
        string? editedRelativePath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies many relocations in one SQLite transaction — the backing for
    /// <see cref="RelocateAsync"/> when the host's repair pass has to reseat thousands
    /// of assets in a shooting whose real path turned out to be something else (a
    /// per-row update at ~0.3 ms is enough to time the request out). Unknown ids are
    /// ignored row by row; the call still succeeds.
    /// </summary>
    Task RelocateManyAsync(IReadOnlyList<AssetRelocation> relocations, CancellationToken cancellationToken = default);

    /// <summary>
    /// Marks files as copied to a remote device, after the caller has copied them and verified the bytes.
    /// <para/>
    /// Copies already recorded keep their verification time, so re-running is safe.
    /// </summary>
    Task RegisterCopiesAsync(
        AssetCopyKind kind,
        Guid targetId,
        IReadOnlyCollection<AssetCopyRecord> copies,
        DateTime verifiedAt,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Forgets which of the given assets are on the device. The files themselves are never touched here.
    /// </summary>
    Task RemoveCopiesAsync(
        AssetCopyKind kind,
        Guid targetId,
        IReadOnlyCollection<Guid> assetIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Every recorded remote copy, for the shootings view — one shooting, one asset, or everything.
    /// <para/>
    /// Filtered in the database: a shooting's remote copies are its file roster, and that roster grows for as
    /// long as the device its copies went to gets used. The view asks for the one shooting it is showing.
    /// </summary>
    Task<IReadOnlyList<AssetCopy>> GetCopiesAsync(
        Guid? shootingId = null,
        Guid? assetId = null,
        CancellationToken cancellationToken = default);
}

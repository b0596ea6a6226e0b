/*
 * Declares the storage contract for assets. Callers can filter and count assets, fetch the camera
 * and lens facet lists, look an asset up by id or content hash, add one, and change single aspects
 * of a stored asset. Every method is asynchronous and takes an optional cancellation token.
 */
using ZalviRel.Core.Enums;
using ZalviRel.Core.Media;
using ZalviRel.Core.Models;

namespace ZalviRel.Interfaces.Repositories;

public interface IAssetRepository
{
    /// <summary>
    /// Every filter has a null default, so a caller passes only the ones it needs. Numeric and date
    /// filters come as lower and upper bound pairs, and camera and lens models are given as sets of
    /// strings.
    /// </summary>
    Task<IReadOnlyList<Asset>> QueryAsync(
        Guid? clientId = null,
        Guid? projectId = null,
        Guid? shootingId = null,
        AssetMediaType? mediaType = null,
        IReadOnlyCollection<string>? cameraModels = null,
        IReadOnlyCollection<string>? lensModels = null,
        int? isoMin = null,
        int? isoMax = null,
        double? apertureMin = null,
        double? apertureMax = null,
        double? focalLengthMin = null,
        double? focalLengthMax = null,
        DateTime? dateTakenFrom = null,
        DateTime? dateTakenTo = null,
        bool? unassigned = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns both facet lists in one call. Their string element type matches the cameraModels and
    /// lensModels filters of QueryAsync, so the values can be passed straight back as filters.
    /// </summary>
    Task<(IReadOnlyList<string> CameraModels, IReadOnlyList<string> LensModels)> GetFacetValuesAsync(
        CancellationToken cancellationToken = default);

    Task<int> CountAsync(CancellationToken cancellationToken = default);

    Task<Asset?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    Task<Asset?> GetByContentHashAsync(string contentHash, CancellationToken cancellationToken = default);

    Task<Asset?> GetByAnyContentHashAsync(string contentHash, CancellationToken cancellationToken = default);

    Task AddAsync(Asset asset, CancellationToken cancellationToken = default);

    Task SetStorageLocationAsync(Guid assetId, StorageLocation location, CancellationToken cancellationToken = default);

    Task SetEditedVersionAsync(Guid assetId, string editedContentHash, string editedRelativePath, CancellationToken cancellationToken = default);

    Task SetSelectionAsync(Guid assetId, SelectionState selection, CancellationToken cancellationToken = default);

    Task SetRetentionAsync(Guid assetId, AssetRetention retention, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks a whole batch of hashes in one round trip instead of one GetByContentHashAsync call
    /// per hash.
    /// </summary>
    Task<IReadOnlyCollection<string>> GetExistingHashesAsync(
        IReadOnlyCollection<string> hashes,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Pairs with SetCaptureMetadataAsync: the assets listed here can be filled in one at a time by
    /// id.
    /// </summary>
    Task<IReadOnlyList<Asset>> GetWithoutCaptureMetadataAsync(CancellationToken cancellationToken = default);

    Task SetCaptureMetadataAsync(Guid assetId, CaptureMetadata metadata, CancellationToken cancellationToken = default);
}

/*
 * Stores and queries Asset rows through Entity Framework Core, opening a fresh context from the
 * injected factory in every method and disposing it before the method returns. Reads use
 * no-tracking queries, so callers get detached snapshots that later writes do not refresh.
 * QueryAsync chains its optional filters onto one IQueryable that runs as a single SQL query. The
 * Set methods write with ExecuteUpdateAsync, which changes rows in the database without loading
 * them, and each one stamps LastModified with the current UTC time. Apart from the factory no
 * state is kept between calls, so no call order is required.
 */
using System.Linq.Expressions;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Media;
using ZalviRel.Core.Models;
using ZalviRel.Interfaces.Repositories;
using Microsoft.EntityFrameworkCore;

namespace ZalviRel.Persistence.Repositories;

public sealed class AssetRepository : IAssetRepository
{
    // A factory + short-lived contexts so no context is shared between concurrent
    // calls from the UI thread and background scan/analysis work.
    private readonly IDbContextFactory<AppDbContext> contextFactory;

    public AssetRepository(IDbContextFactory<AppDbContext> contextFactory)
    {
        this.contextFactory = contextFactory;
    }

    /// <summary>
    /// Every filter is optional: a null argument adds no condition, and the ones supplied are
    /// combined with AND. For example, isoMin 100 with isoMax 400 keeps assets whose ISO is between
    /// 100 and 400 inclusive, and drops assets with no ISO value.
    /// </summary>
    public async Task<IReadOnlyList<Asset>> QueryAsync(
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
        CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);

        // Loads the shooting, its project and that project's client, and also the shooting's own
        // client. This lets callers show either client without another query.
        IQueryable<Asset> query = db.Assets
            .AsNoTracking()
            .Include(asset => asset.Shooting)!.ThenInclude(shooting => shooting.Project)!.ThenInclude(project => project.Client)
            .Include(asset => asset.Shooting)!.ThenInclude(shooting => shooting.Client);

        // A shooting id takes precedence: when it is given, clientId and projectId are ignored
        // completely.
        if (shootingId.HasValue)
        {
            Guid shooting = shootingId.Value;
            query = query.Where(asset => asset.ShootingId == shooting);
        }
        else
        {
            if (clientId.HasValue)
            {
                Guid client = clientId.Value;
                // The shooting's own client is checked first, and the project's client is used
                // only when the shooting has none. A shooting with no client, under a project of
                // client X, matches X. A shooting with client Y does not match X, even if its
                // project belongs to X.
                query = query.Where(asset => asset.Shooting != null
                    && (asset.Shooting.ClientId == client
                        || (asset.Shooting.ClientId == null && asset.Shooting.Project != null
                            && asset.Shooting.Project.ClientId == client)));
            }

            if (projectId.HasValue)
            {
                Guid project = projectId.Value;
                // When a client and a project are both given, both conditions must hold.
                query = query.Where(asset => asset.Shooting != null
                    && asset.Shooting.ProjectId == project);
            }
        }

        // Type facet: videos are Video entities, so the media type is the EF TPH
        // discriminator, not a column; filter the Assets table by inheritance.
        if (mediaType.HasValue)
        {
            // Enum values other than Photo and Video leave the query unfiltered.
            query = mediaType.Value switch
            {
                AssetMediaType.Photo => query.Where(asset => !(asset is Video)),
                AssetMediaType.Video => query.Where(asset => asset is Video),
                _ => query,
            };
        }

        // Multi-select lists: empty/null = no constraint (matches null = all).
        if (cameraModels is { Count: > 0 })
        {
            // The list is captured in the expression and compared against the stored value
            // exactly, so only camera models that appear in the list verbatim are kept.
            query = query.Where(asset => asset.CameraModel != null
                && cameraModels.Contains(asset.CameraModel));
        }

        if (lensModels is { Count: > 0 })
        {
            query = query.Where(asset => asset.LensModel != null
                && lensModels.Contains(asset.LensModel));
        }

        if (isoMin.HasValue)
        {
            int min = isoMin.Value;
            // Both ISO bounds are inclusive and independent. Setting either one excludes assets
            // with no ISO, and a minimum above the maximum returns nothing.
            query = query.Where(asset => asset.Iso != null && asset.Iso >= min);
        }

        if (isoMax.HasValue)
        {
            int max = isoMax.Value;
            query = query.Where(asset => asset.Iso != null && asset.Iso <= max);
        }

        if (apertureMin.HasValue)
        {
            double min = apertureMin.Value;
            query = query.Where(asset => asset.Aperture != null && asset.Aperture >= min);
        }

        if (apertureMax.HasValue)
        {
            double max = apertureMax.Value;
            query = query.Where(asset => asset.Aperture != null && asset.Aperture <= max);
        }

        if (focalLengthMin.HasValue)
        {
            double min = focalLengthMin.Value;
            query = query.Where(asset => asset.FocalLengthMm != null && asset.FocalLengthMm >= min);
        }

        if (focalLengthMax.HasValue)
        {
            double max = focalLengthMax.Value;
            query = query.Where(asset => asset.FocalLengthMm != null && asset.FocalLengthMm <= max);
        }

        if (dateTakenFrom.HasValue)
        {
            DateTime from = dateTakenFrom.Value;
            // The date bounds are inclusive comparisons on the full DateTime value. A dateTakenTo
            // set to midnight therefore excludes photos taken later that same day.
            query = query.Where(asset => asset.DateTaken != null && asset.DateTaken >= from);
        }

        if (dateTakenTo.HasValue)
        {
            DateTime to = dateTakenTo.Value;
            query = query.Where(asset => asset.DateTaken != null && asset.DateTaken <= to);
        }

        // Only true narrows the result, to assets in a shooting marked IsGeneral. False and null
        // both apply no condition, so false does not select assets outside general shootings.
        if (unassigned == true)
        {
            query = query.Where(asset => asset.Shooting != null && asset.Shooting.IsGeneral);
        }

        // Results are sorted by file name. Assets with equal names have no defined relative order.
        return await query
            .OrderBy(asset => asset.FileName)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Gives the distinct, sorted, non-null camera and lens values that the cameraModels and
    /// lensModels filters of QueryAsync can match. It runs two separate queries on the same
    /// context.
    /// </summary>
    public async Task<(IReadOnlyList<string> CameraModels, IReadOnlyList<string> LensModels)> GetFacetValuesAsync(
        CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);

        List<string> cameraModels = await db.Assets
            .AsNoTracking()
            .Where(asset => asset.CameraModel != null)
            .Select(asset => asset.CameraModel!)
            .Distinct()
            .OrderBy(model => model)
            .ToListAsync(cancellationToken);

        List<string> lensModels = await db.Assets
            .AsNoTracking()
            .Where(asset => asset.LensModel != null)
            .Select(asset => asset.LensModel!)
            .Distinct()
            .OrderBy(model => model)
            .ToListAsync(cancellationToken);

        return (cameraModels, lensModels);
    }

    /// <summary>
    /// Counts every row in the Assets table, so videos are included as well as photos.
    /// </summary>
    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);

        return await db.Assets.CountAsync(cancellationToken);
    }

    /// <summary>
    /// Only the shooting is included, not its project or client, unlike QueryAsync. Returns null
    /// when no asset has this id.
    /// </summary>
    public async Task<Asset?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);

        return await db.Assets
            .AsNoTracking()
            .Include(asset => asset.Shooting)
            .FirstOrDefaultAsync(asset => asset.Id == id, cancellationToken);
    }

    /// <summary>
    /// Matches the original content hash only. GetByAnyContentHashAsync also matches the hash of an
    /// edited version.
    /// </summary>
    public async Task<Asset?> GetByContentHashAsync(string contentHash, CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);

        return await db.Assets
            .AsNoTracking()
            .FirstOrDefaultAsync(asset => asset.ContentHash == contentHash, cancellationToken);
    }

    public async Task<Asset?> GetByAnyContentHashAsync(string contentHash, CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);

        return await db.Assets
            .AsNoTracking()
            .FirstOrDefaultAsync(
                asset => asset.ContentHash == contentHash || asset.EditedContentHash == contentHash,
                cancellationToken);
    }

    /// <summary>
    /// Returns the original ContentHash of each matching asset, not the input value. An input that
    /// matches only an EditedContentHash therefore adds that asset's ContentHash, not the input
    /// itself. Empty input runs no query and returns an empty set.
    /// </summary>
    public async Task<IReadOnlyCollection<string>> GetExistingHashesAsync(
        IReadOnlyCollection<string> hashes,
        CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);

        HashSet<string> existing = new HashSet<string>();

        // A session can be thousands of assets; "hash IN (...)" must stay well under
        // SQLite's host-parameter limit, so the membership check batches its lookups.
        foreach (string[] batch in hashes.Chunk(500))
        {
            // For example, 1,200 hashes become three lookups of 500, 500 and 200. The set removes
            // an asset found by more than one batch.
            List<string> found = await db.Assets
                .AsNoTracking()
                .Where(asset => batch.Contains(asset.ContentHash)
                    || (asset.EditedContentHash != null && batch.Contains(asset.EditedContentHash)))
                .Select(asset => asset.ContentHash)
                .ToListAsync(cancellationToken);

            foreach (string hash in found)
            {
                existing.Add(hash);
            }
        }

        return existing;
    }

    /// <summary>
    /// If no row has this id, nothing changes and no error is raised, because the affected-row
    /// count is discarded.
    /// </summary>
    public async Task SetStorageLocationAsync(Guid assetId, StorageLocation location, CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);

        await db.Assets
            .Where(asset => asset.Id == assetId)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(asset => asset.StorageLocation, location)
                .SetProperty(asset => asset.LastModified, DateTime.UtcNow),
                cancellationToken);
    }

    /// <summary>
    /// The edited hash and path are written together in one statement, so they cannot be left out
    /// of step by this method.
    /// </summary>
    public async Task SetEditedVersionAsync(
        Guid assetId,
        string editedContentHash,
        string editedRelativePath,
        CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);

        await db.Assets
            .Where(asset => asset.Id == assetId)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(asset => asset.EditedContentHash, editedContentHash)
                .SetProperty(asset => asset.EditedRelativePath, editedRelativePath)
                .SetProperty(asset => asset.LastModified, DateTime.UtcNow),
                cancellationToken);
    }

    public async Task SetSelectionAsync(Guid assetId, SelectionState selection, CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);

        await db.Assets
            .Where(asset => asset.Id == assetId)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(asset => asset.Selection, selection)
                .SetProperty(asset => asset.LastModified, DateTime.UtcNow),
                cancellationToken);
    }

    public async Task SetRetentionAsync(Guid assetId, AssetRetention retention, CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);

        await db.Assets
            .Where(asset => asset.Id == assetId)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(asset => asset.Retention, retention)
                .SetProperty(asset => asset.LastModified, DateTime.UtcNow),
                cancellationToken);
    }

    /// <summary>
    /// An asset counts as lacking metadata only when CameraModel is null. An asset whose metadata
    /// had no camera model will be returned again after SetCaptureMetadataAsync.
    /// </summary>
    public async Task<IReadOnlyList<Asset>> GetWithoutCaptureMetadataAsync(CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);

        return await db.Assets
            .AsNoTracking()
            .Where(asset => asset.CameraModel == null)
            .ToListAsync(cancellationToken);
    }

    public async Task SetCaptureMetadataAsync(
        Guid assetId,
        CaptureMetadata metadata,
        CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);

        // Every listed column is overwritten, including with nulls, so values already stored are
        // replaced by whatever the new metadata holds.
        await db.Assets
            .Where(asset => asset.Id == assetId)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(asset => asset.CameraMake, metadata.CameraMake)
                .SetProperty(asset => asset.CameraModel, metadata.CameraModel)
                .SetProperty(asset => asset.LensModel, metadata.LensModel)
                .SetProperty(asset => asset.FocalLengthMm, metadata.FocalLengthMm)
                .SetProperty(asset => asset.Aperture, metadata.Aperture)
                .SetProperty(asset => asset.Iso, metadata.Iso)
                .SetProperty(asset => asset.ExposureTimeSeconds, metadata.ExposureTimeSeconds)
                .SetProperty(asset => asset.DateTaken, metadata.DateTaken)
                .SetProperty(asset => asset.FlashFired, metadata.FlashFired)
                .SetProperty(asset => asset.WhiteBalance, metadata.WhiteBalance)
                .SetProperty(asset => asset.ColorSpace, metadata.ColorSpace)
                .SetProperty(asset => asset.GpsLatitude, metadata.GpsLatitude)
                .SetProperty(asset => asset.GpsLongitude, metadata.GpsLongitude)
                .SetProperty(asset => asset.LastModified, DateTime.UtcNow),
                cancellationToken);

        // Video metadata was detected for this asset — write it only onto
        // Video-discriminated rows; for photo rows this is a no-op.
        if (metadata.VideoCodec is not null || metadata.FrameRate is not null)
        {
            // This runs as a second statement after the general update. When both the codec and
            // the frame rate are null it is skipped, leaving any stored video values unchanged.
            await db.Assets
                .OfType<Video>()
                .Where(video => video.Id == assetId)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(video => video.VideoCodec, metadata.VideoCodec)
                    .SetProperty(video => video.FrameRate, metadata.FrameRate),
                    cancellationToken);
        }
    }

    /// <summary>
    /// This changes the caller's object: after the call its Shooting navigation is null. ShootingId
    /// must already be set for the link to be saved.
    /// </summary>
    public async Task AddAsync(Asset asset, CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await contextFactory.CreateDbContextAsync(cancellationToken);

        // Clear the shooting navigation so only its foreign key is saved and a
        // detached parent instance is not inserted again.
        asset.Shooting = null;
        db.Assets.Add(asset);
        await db.SaveChangesAsync(cancellationToken);
    }
}

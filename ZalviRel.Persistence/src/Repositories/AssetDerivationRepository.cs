using ZalviRel.Core.Models;
using ZalviRel.Interfaces.Repositories;
using Microsoft.EntityFrameworkCore;

namespace ZalviRel.Persistence.Repositories;

// Each call uses its own short-lived db context created from the factory.
public sealed class AssetDerivationRepository : IAssetDerivationRepository
{
    private readonly IDbContextFactory<AppDbContext> _contextFactory;

    public AssetDerivationRepository(IDbContextFactory<AppDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    // Navigation properties are cleared before saving so entities tracked
    // by the caller's own context aren't re-inserted through this one.
    public async Task AddAsync(
        AssetDerivation derivation,
        CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // Only the foreign key ids remain, so Add inserts only the derivation row; both assets
        // must already exist or the save fails on the keys.
        derivation.SourceAsset = null!;
        derivation.DerivedAsset = null!;

        // A second derivation for the same derived asset breaks the unique index and throws on
        // save.
        db.AssetDerivations.Add(derivation);
        await db.SaveChangesAsync(cancellationToken);
    }

    // "What was this source cut/derived into?" -- ordered by source
    // position so pieces read as the source's own timeline. Untracked
    // (AsNoTracking): callers treat the result as a read-only snapshot.
    public async Task<IReadOnlyList<AssetDerivation>> GetBySourceAsync(
        Guid sourceAssetId,
        CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // An unknown source id gives an empty list, not null.
        return await db.AssetDerivations
            .AsNoTracking()
            .Where(derivation => derivation.SourceAssetId == sourceAssetId)
            .OrderBy(derivation => derivation.SourceInSeconds)
            .ToListAsync(cancellationToken);
    }

    // "Where did this asset come from?" -- lookup via the unique
    // DerivedAssetId index. Null => the asset was not derived from another.
    public async Task<AssetDerivation?> GetByDerivedAsync(
        Guid derivedAssetId,
        CancellationToken cancellationToken = default)
    {
        await using AppDbContext db = await _contextFactory.CreateDbContextAsync(cancellationToken);

        // The unique index means at most one row can match, so FirstOrDefault loses nothing.
        return await db.AssetDerivations
            .AsNoTracking()
            .FirstOrDefaultAsync(
                derivation => derivation.DerivedAssetId == derivedAssetId,
                cancellationToken);
    }
}

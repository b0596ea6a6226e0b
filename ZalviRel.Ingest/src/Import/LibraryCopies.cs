/*
 * Records a general-library copy for each asset of a shooting that has none yet. It picks the
 * first configured library root, or else the trimmed single root, and does nothing when neither is
 * set. It skips sidecars, assets without any path and assets that already have a local-provider
 * copy, then adds every new record in one batch.
 */
using ZalviRel.Core.Models.Assets;
using ZalviRel.Interfaces.Aggregates.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Repositories.Projects;
namespace ZalviRel.Ingest.Import;
/// <summary>Backfills physical copies for already-imported assets.</summary>
public static class LibraryCopies
{
    /// <summary>Creates a general-library copy for uploadable assets in <paramref name="shootingId"/> that do not have one yet.</summary>
    public static async Task RegisterAsync(
        IAssetRepository assets, IAssetLocationRepository locations, ISettingsRepository settings,
        Guid shootingId, CancellationToken cancellationToken)
    {
        IReadOnlyList<string> roots = await settings.GetLibraryRootsAsync(cancellationToken);
        // Only the first list entry is used; the fallback single root is the only value trimmed.
        string? root = roots.Count > 0
            ? roots[0]
            : (await settings.GetLibraryRootAsync(cancellationToken))?.Trim();
        if (string.IsNullOrWhiteSpace(root))
            return;
        IReadOnlyList<Asset> items = await assets.GetByShootingAsync(shootingId, cancellationToken);
        DateTime now = DateTime.UtcNow;
        var records = new List<AssetCopyRecord>();
        foreach (Asset asset in items)
        {
            if (asset.MediaKind == MediaKind.Sidecar
                || (asset.RelativePath.Length == 0 && asset.AbsolutePath.Length == 0))
                continue;
            // One lookup per asset; the ordinal provider match means copies from other providers
            // don't count.
            if ((await locations.GetByAssetAsync(asset.Id, cancellationToken))
                .Any(copy => string.Equals(copy.ProviderId, LocalStorageProvider.Id, StringComparison.Ordinal)))
                continue;
            // An asset with EditedAt set is recorded as Edited, otherwise Raw.
            records.Add(new AssetCopyRecord(Guid.NewGuid(), asset.Id, asset.EditedAt != null ? BackupStorageMode.Edited : BackupStorageMode.Raw,
                LocalStorageProvider.Id, asset.EditedAt != null ? "Edited" : "Raw", root, "backfilled",
                null, null, null, null, now));
        }
        await locations.AddAsync(records, cancellationToken);
    }
}

using ZalviRel.Core.Ingest.Scan;
using ZalviRel.Interfaces.Repositories.Assets;

namespace ZalviRel.Ingest.Import;

/// <summary>Brings the selection's binned content back out of the bin, in one repository call.</summary>
public static class BinRestore
{
    public static async Task<BinRestoreResult> RestoreAsync(IAssetBinRepository bin, IngestScanResult selection, CancellationToken cancellationToken = default)
    {
        string[] hashes = [.. selection.Items.Where(item => item.Returning == ReturningKind.InBin).Select(item => item.ContentHash).Distinct(StringComparer.Ordinal)];
        if (hashes.Length == 0)
        {
            return new BinRestoreResult(0, 0);
        }

        HashSet<Guid> ids = [.. (await bin.GetReturningAsync(hashes, cancellationToken)).Select(content => content.AssetId).OfType<Guid>()];
        // Counted before the restore: a restored asset whose shooting is itself in the bin stays out of sight.
        int inBinShooting = (await bin.GetTrashedAsync(cancellationToken))
            .Count(asset => ids.Contains(asset.Id) && asset.Shooting?.DeletedAt is not null);
        if (ids.Count > 0)
        {
            await bin.UntrashAsync(ids, cancellationToken);
        }
        return new BinRestoreResult(ids.Count, inBinShooting);
    }
}

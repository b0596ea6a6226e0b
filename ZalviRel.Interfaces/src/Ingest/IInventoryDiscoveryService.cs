using ZalviRel.Core.Ingest.Inventory;

namespace ZalviRel.Interfaces.Ingest;

/// <summary>
/// Finds candidate shooting folders and their stable media records without writing
/// — at load, and again whenever a filesystem change hints pictures arrived.
/// </summary>
public interface IInventoryDiscoveryService
{
    /// <summary>
    /// Scans the roots without writing. With the defaults, files under 262144 bytes are not counted
    /// as media, and a folder needs at least one media file to become a candidate.
    /// </summary>
    Task<InventoryDiscoveryResult> DiscoverAsync(
        IReadOnlyList<string> roots,
        long minimumFileBytes = 262144,
        int minimumMediaFiles = 1,
        IProgress<InventoryDiscoveryProgress> progress = null,
        CancellationToken cancellationToken = default);
}

using ZalviRel.Core.Media.Checks;
using ZalviRel.Core.Models.Assets;

namespace ZalviRel.Interfaces.Media;

/// <summary>
/// Removes a purged asset's preview and working-file copies from this machine's own storage
/// — the other half of a purge, next to the record cleanup that
/// <see cref="IShootingPurger"/> owns. Each copy is removed only when a content hash against the
/// shooting's storage copy proves it is a copy and not the person's own work; copies already gone
/// are a no-op. What happens to <em>other</em> machines' copies is the rule's other branch —
/// see <see cref="IPurgeTombstones"/>.
/// </summary>
public interface IPurgedFileCleanup
{
    /// <summary>Removes what this machine holds of the given assets' purge-allowed copies, returning what was removed.</summary>
    Task<PurgedFileCleanupResult> RemoveAsync(
        IReadOnlyList<Asset> assets, CancellationToken cancellationToken = default);
}

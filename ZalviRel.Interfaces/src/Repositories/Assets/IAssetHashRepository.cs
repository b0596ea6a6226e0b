using static ZalviRel.Core.Catalog.CatalogResults;
using ZalviRel.Core.Models.Assets;

namespace ZalviRel.Interfaces.Repositories.Assets;

/// <summary>
/// Lookups against an asset's content hash — membership tests, "was this already archived?", the
/// Archive's list of known hashes, and the dedup probe's snapshot.
/// </summary>
public interface IAssetHashRepository
{
    /// <summary>
    /// The accepted asset with the given <c>content_hash</c>, over the host's two catalogs taken together
    /// — so the answer is "do I have these bytes", not "do I have them in this one".
    /// When both hold a row, the shared catalog answers.
    /// </summary>
    Task<Asset?> GetByContentHashAsync(string contentHash, CancellationToken cancellationToken = default);

    /// <summary>
    /// The subset of the given hashes an accepted asset already carries, in one round trip — the batch form of
    /// <see cref="GetByContentHashAsync"/>.
    /// </summary>
    /// <remarks>
    /// The default catalog only: this is one leg of a probe, and the probe's snapshot is
    /// read from the shared catalog alone.
    /// </remarks>
    Task<IReadOnlyList<Asset>> GetByContentHashesAsync(
        IReadOnlyCollection<string> contentHashes, CancellationToken cancellationToken = default);

    /// <summary>
    /// The accepted asset with the given <c>content_hash</c> in <b>either</b> catalog, or <c>null</c>.
    /// <para/>
    /// Used by a push: if the cloud already holds the bytes there is nothing to send.
    /// </summary>
    Task<Asset?> GetByAnyContentHashAsync(string contentHash, CancellationToken cancellationToken = default);

    /// <summary>
    /// Which of the given hashes the host still knows about — in its local catalog or the cloud one.
    /// <para/>
    /// Used to work out what a reset has to abandon. Asked <b>before</b> the reset empties the local catalog.
    /// </summary>
    Task<IReadOnlyCollection<string>> GetExistingHashesAsync(
        IReadOnlyCollection<string> hashes, CancellationToken cancellationToken = default);

    /// <summary>
    /// Where the host already has the bytes behind the given hashes — a file under its own folder or a copy in
    /// the Archive — one answer per hash.
    /// <para/>
    /// The upload handoff is what asks. Bytes already here are never handed in a second time.
    /// </summary>
    Task<IReadOnlyList<KnownLocation>> GetKnownLocationsAsync(
        IReadOnlyCollection<string> hashes, CancellationToken cancellationToken = default);

    /// <summary>
    /// Every known content hash — accepted and deleted alike. The Archive's dump-before-every-run
    /// check is content_hash coverage against this set.
    /// </summary>
    Task<IReadOnlyCollection<string>> GetAllContentHashesAsync(CancellationToken cancellationToken = default);
}

namespace ZalviRel.Core.Platform;

/// <summary>
/// A database instance, owned by a single <see cref="Account"/> or a <see cref="Company"/>.
/// One per company to start with; a vendor shipping a show on an unmanaged network can hand
/// over a production Catalog complete with its operators logging in with their existing
/// accounts, so two physical databases can exist at once. There is no master Catalog, and the
/// two hold nothing of one another's.
/// </summary>
/// <remarks>
/// <para>
/// A Catalog is either <i>personal</i> (owned by an account) or <i>corporate</i> (owned by a
/// company). Those are different populations administratively, not "role" distinctions. A
/// personal Catalog entitles only its owner; a corporate one entitles every active member of
/// the company. The two owner columns are mutually exclusive — enforced at the database, not
/// here.
/// </para>
/// <para>
/// <c>AssetChange</c> carries the database's identity. It uses the name
/// <c>CatalogInstanceId</c> because <c>CatalogDatabaseId</c> would be the database's own name.
/// </para>
/// </remarks>
public class Catalog : Models.BaseType
{
    /// <summary>
    /// Required, while the two owner pairs below are both nullable, so this entity alone allows a
    /// Catalog with either owner or neither.
    /// </summary>
    public required string Name { get; set; }

    /// <summary>The account a personal Catalog belongs to. Mutually exclusive with <see cref="OwnerCompanyId"/>.</summary>
    public Guid? OwnerAccountId { get; set; }
    /// <summary>
    /// Navigation for OwnerAccountId; with OwnerCompany it decides whether the Catalog is personal
    /// or corporate.
    /// </summary>
    public Account? OwnerAccount { get; set; }

    /// <summary>The company a corporate Catalog belongs to. Mutually exclusive with <see cref="OwnerAccountId"/>.</summary>
    public Guid? OwnerCompanyId { get; set; }
    /// <summary>
    /// Set only on a corporate Catalog; must stay null when OwnerAccountId is set.
    /// </summary>
    public Company? OwnerCompany { get; set; }

    /// <summary>
    /// When this Catalog was handed to someone, if it was; <c>null</c> on a Catalog still owned
    /// by the person it was created for. Deliberately <i>not</i> cleared when an operator later
    /// connects from another machine and back — connecting is not "again", it is the same
    /// Catalog, and conflating the two would destroy the only signal the console's banner has
    /// to tell the two apart. Sharing is additive.
    /// </summary>
    public DateTime? TransferredAt { get; set; }

    /// <summary>
    /// What ingest asked the Hub to account this Catalog's storage against,
    /// or <c>null</c> for <i>no limit</i>. Deliberately not a default-style <c>0</c>: zero is a
    /// legal, if silly, quota that would refuse every backup.
    /// </summary>
    /// <remarks>
    /// On the Hub this is <b>advice, not the enforcer</b>. Loopback ingest is a trusted first
    /// party, so no check here can be what keeps a quota true — a dodged or stale client must
    /// be able to overshoot the Hub's limit too, otherwise the client is the thing deciding
    /// whether it may, which is the one architecture this service is built to refuse. What
    /// actually holds is the disk's own capacity at the Hub, and the Hub's
    /// <see cref="ArchiveGuard"/> keeps refusing work the disk cannot take regardless.
    /// </remarks>
    public long? StorageQuotaBytes { get; set; }

    /// <summary>
    /// The bytes this Catalog is holding, by the amount it declares for each asset rather
    /// than by looking at the files — stat-ing every file on every report would put real cost
    /// on the one place this service must stay cheap.
    /// </summary>
    /// <remarks>
    /// Managed in SQL, not by this entity: a C5 completion is several database writes across
    /// the delta tables and change feed, and it has to land or roll back as one, over the
    /// connection that wrote them. Routing it through a tracked <c>Catalog</c> would have it
    /// re-read <c>StorageUsedBytes</c> at save, which is not what adjusting from here means
    /// and would only widen the window for two completions interleaving and losing an update.
    /// </remarks>
    public long StorageUsedBytes { get; set; }
}

/// <summary>How much of a Hub's disk a Catalog is allowed to account for.</summary>
/// <param name="QuotaBytes">The declared limit — advice, not the enforcer (see <see cref="Catalog.StorageQuotaBytes"/>); <c>null</c> is no limit.</param>
/// <param name="UsedBytes">Bytes the Catalog is holding, by the amount each asset declares for itself.</param>
public sealed record CatalogStorage(long? QuotaBytes, long UsedBytes);

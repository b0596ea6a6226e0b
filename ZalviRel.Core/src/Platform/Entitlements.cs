namespace ZalviRel.Core.Platform;

/// <summary>
/// Access control: which Catalogs an Account can see and use, by whether the Catalog is
/// personal to that account or a corporate Catalog among others (design section 13). Two
/// concepts (idea 4).
///
/// Personal and corporate are different administrative populations, not role distinctions:
/// a personal Catalog entitles only its owning account; a corporate Catalog entitles every
/// active member of its company. No admin domain is involved in either — the two populations
/// are disjoint by construction, so there is no seam for domain-mismatch bugs.
///
/// The Hub holds two kinds of grant (4b-2). A corporate <see cref="Licence"/> covers a whole
/// organisation — every person in <c>companyDomain</c> — and is the normal case and the one the
/// mandatory review policy hangs off. A per-<see cref="Account"/> grant, which lives nowhere in
/// these entities, is what a bare email is given for — a contractor, one person on an Ingest
/// licence — and sits beside the domain path rather than in it, so a purchased organisation is
/// still found by the one lookup it always was.
/// </summary>
public interface ICatalogEntitlements
{
    /// <summary>Is this account allowed to use this Catalog? A personal Catalog is its owner's and
    /// nobody else's; a corporate Catalog is every active member of its company's — nobody
    /// else's; and no other Catalog entitles anyone.</summary>
    bool CanUse(Account account, Catalog catalog);

    /// <summary>All of this account's licences: the corporate one that covers its domain
    /// company, if there is one, followed by any per-account grants of its own. Oldest first,
    /// so the order is stable. Never null.</summary>
    IReadOnlyList<Licence> LicencesFor(Account account);

    /// <summary>Does this account hold at least one licence — a company's or its own?</summary>
    bool IsLicensed(Account account);

    /// <summary>
    /// The corporate licence the mandatory-review policy rides on (ADR 021), or <c>null</c>.
    /// A domain company's licence — never an account's own Ingest licence — and only one with a
    /// contract behind it.
    /// </summary>
    /// <remarks>
    /// Deliberately not "the account's licence": an Ingest licence sold to a single person is not
    /// a corporate contract, and binding a whole domain to one office's rules because a freelancer
    /// in it bought seat two is exactly the cross-tenant reasoning the Hub is built to avoid.
    /// </remarks>
    Licence? MandatoryReviewLicenceFor(Account account);

    /// <summary>
    /// Can this account create Catalogs of the given owner kind — a personal Catalog at their
    /// own modest standing, or a corporate one for their company (idea 4)? This is the
    /// enforcement seam for the <c>MaxPortfolioImages</c> feature tier: today every licence
    /// grants corporate standing, so corporate Catalog creation is always allowed; once a
    /// licence <i>can</i> withhold corporate standing, this turns that into an actual refusal.
    /// </summary>
    bool CanCreateCatalog(Account account, OwnerKind kind);
}

/// <summary>What kind of Catalog is being created — personal to one account, or corporate
/// for that account's company.</summary>
public enum OwnerKind
{
    /// <summary>
    /// Stands for a Catalog owned through Catalog.OwnerAccountId.
    /// </summary>
    Personal,
    /// <summary>
    /// Stands for a Catalog owned through Catalog.OwnerCompanyId.
    /// </summary>
    Corporate,
}

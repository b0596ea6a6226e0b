using ZalviRel.Core.Authentication;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Enums.Accounts;
using ZalviRel.Core.Platform;

namespace ZalviRel.Interfaces.Repositories.Platform;

/// <summary>
/// The platform rows: one record per account, its licence, its company, its catalog, and the
/// decisions behind each of them.
/// <para/>
/// Signing in resolves an account; everything else on here concerns the rows that account decides to own.
/// </summary>
public interface IPlatformRepository
{
    #region Accounts

    /// <summary>The account with the given id, or null. Trashed accounts are returned too — the repository states what is true.</summary>
    Task<Account?> GetAccountAsync(Guid accountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Every live account, for the users screen — including accounts nobody has signed in as yet.
    /// </summary>
    Task<IReadOnlyList<Account>> GetAccountsAsync(CancellationToken cancellationToken = default);

    /// <summary>Every company, for the vendor's inventory.</summary>
    Task<IReadOnlyList<Company>> GetCompaniesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The account served by the given identity provider user id, or null when that identity is not yet an
    /// account. A trashed account is returned too — sign-in decides what a trashed account may do.
    /// </summary>
    Task<Account?> GetAccountByProviderUserIdAsync(Guid providerUserId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves the non-sensitive identity of an account from the hosted identity provider.
    /// A known provider identity is seen again with its stored role (the email is
    /// refreshed from the identity record), a known email gets the provider identity attached — the role
    /// of a row that never signed in as that identity is honoured — and an unknown one creates an account
    /// of the customer role in the customer's own <em>new</em> catalog.
    /// A trashed account is returned untouched, so "this identity was once an account" stays visible;
    /// the sign-in flow decides what such an account may do.
    /// </summary>
    /// <returns>The resolved account and whether it was created by this call.</returns>
    Task<AccountSignInResolution> ResolveSignInAsync(
        Guid providerUserId, string email, string displayName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Invites an employee of a company, or adds a member of the vendor team (<paramref name="role"/> Vendor) — a profile row with no identity until its
    /// first sign-in, when the email is matched to its provider identity and claimed. Admin-only on the server; inviting an email
    /// which already belongs to an account is refused, naming who holds it.
    /// </summary>
    Task<Account> InviteAsync(
        string email, Guid? companyId = null,
        UserRole role = UserRole.Customer,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a company. The account named by
    /// <paramref name="ownerEmail"/> becomes the company's <see cref="UserRole.Admin"/>.
    /// </summary>
    Task<Company> CreateCompanyAsync(string name, string ownerEmail, CancellationToken cancellationToken = default);

    #endregion

    #region Licences

    /// <summary>
    /// The licence row of an account, or null when there is none.
    /// </summary>
    Task<Licence?> GetLicenceAsync(Guid accountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates or replaces the account's licence record. Keyed on the account:
    /// a second call amends the one row, it does not add one.
    /// </summary>
    /// <param name="accountId">The account licensed.</param>
    /// <param name="seatModel">Which seat shape the licence grants.</param>
    /// <param name="featureTier">Which features the seats may use.</param>
    /// <param name="companyId">The company licensing the account, or <c>null</c> when the admission does not say.</param>
    /// <param name="contractNumber">The vendor's administrative reference, already normalized.</param>
    /// <param name="portfolioImageLimit">The account's image-package cap, or <c>null</c> for the tier's own default.</param>
    /// <param name="galleryImageLimit">The account's gallery image cap, or <c>null</c> for the tier's own default.</param>
    /// <param name="galleryVideoSecondsPerClip">The account's video cap per gallery clip, or <c>null</c> for the tier's own default.</param>
    /// <param name="validUntil">When the licence expires, or null for a perpetual licence.</param>
    Task<Licence> SetLicenceAsync(
        Guid accountId, SeatModel seatModel, FeatureTier featureTier,
        Guid? companyId = null, string? contractNumber = null,
        int? portfolioImageLimit = null, int? galleryImageLimit = null, int? galleryVideoSecondsPerClip = null,
        DateTime? validUntil = null,
        CancellationToken cancellationToken = default);

    #endregion

    #region Accounts

    /// <summary>
    /// Trashes the account, or restores it from the trash.
    /// </summary>
    /// <returns>Whether anything changed — an unknown account and the no-op both answer false.</returns>
    Task<bool> SetAccountActiveAsync(Guid accountId, bool active, Guid actingAccountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Grants or reclaims the platform function — whether an account is a member of the vendor's company.
    /// </summary>
    /// <returns>Whether anything changed — an unknown account and the no-op both answer false.</returns>
    Task<bool> SetVendorAdminAsync(Guid accountId, bool isVendorAdmin, Guid actingAccountId, CancellationToken cancellationToken = default);

    #endregion

    #region Catalogs

    /// <summary>
    /// The catalogs, oldest first — the vendor's inventory and the portal's selectable scopes.
    /// </summary>
    Task<IReadOnlyList<Catalog>> GetCatalogsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Moves a catalog to an owner — an account or a company.
    /// </summary>
    Task<CatalogTransfer?> AssignCatalogOwnerAsync(
        Guid catalogId, Guid? ownerAccountId, Guid? ownerCompanyId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The catalog with the given id, or null when there is none. Whether a given account may use
    /// it is a separate question, answered by MayAccessCatalogAsync, so a caller acting for an
    /// account asks both.
    /// </summary>
    Task<Catalog?> GetCatalogAsync(Guid catalogId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The catalogs tied to the account. The result is a list, never null, so an account with no
    /// catalog gets an empty list. Access through a company is decided by MayAccessCatalogAsync, so
    /// do not treat this list as the full set of catalogs an account may use.
    /// </summary>
    Task<IReadOnlyList<Catalog>> GetCatalogsForAccountAsync(Guid accountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a catalog owned by the given account and returns the stored row. Ownership is not
    /// fixed here: AssignCatalogOwnerAsync and the two transfer methods can later move the catalog
    /// to another account or to a company.
    /// </summary>
    Task<Catalog> CreateCatalogAsync(string name, Guid ownerAccountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether the account may use the catalog: its own or any catalog; for a company member, its company's.
    /// </summary>
    Task<bool> MayAccessCatalogAsync(Guid catalogId, Guid accountId, CancellationToken cancellationToken = default);

    #endregion

    #region Storage

    /// <summary>
    /// The catalog's storage book, or null when the catalog is unknown.
    /// </summary>
    Task<CatalogStorage?> GetStorageAsync(Guid catalogId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reserves the bytes for an incoming accepted transmission.
    /// </summary>
    /// <remarks>
    /// Admission starts a transmission's bytes flowing, so the quota has to be taken then, not rechecked at
    /// completion: between the two several transmissions may admit against one residual.
    /// Refused — reserving nothing — when the reservation would pass the quota.
    /// </remarks>
    Task<bool> TryReserveStorageAsync(Guid catalogId, long bytes, long? defaultQuotaBytes, CancellationToken cancellationToken = default);

    /// <summary>
    /// Records the catalog's used bytes, replaced rather than added — the handoff sums what is actually on
    /// disk, so a resync converges instead of drifting.
    /// </summary>
    Task SetStorageUsedAsync(Guid catalogId, long bytes, CancellationToken cancellationToken = default);

    /// <summary>Sets the catalog's own quota; null clears it.</summary>
    Task SetStorageQuotaAsync(Guid catalogId, long? bytes, CancellationToken cancellationToken = default);

    #endregion

    #region Transfers

    /// <summary>
    /// Moves a catalog to a company, together with what revokes or cascades in the same
    /// step.
    /// </summary>
    /// <remarks>
    /// Refused — by <see cref="CatalogTransfer.Refusal"/> — when the move is not allowed.
    /// One statement, because a transfer that revoked before it knew what it would cascade to would destroy a
    /// grant and then find its destination gone.
    /// </remarks>
    Task<CatalogTransfer> TransferCatalogToCompanyAsync(Guid catalogId, Guid companyId, Guid actingAccountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Moves a catalog back out of a company and into a single account — the vendor can
    /// hand a customer their catalog outright.
    /// </summary>
    Task<CatalogTransfer> TransferCatalogToAccountAsync(Guid catalogId, Guid targetAccountId, Guid actingAccountId, CancellationToken cancellationToken = default);

    #endregion
}

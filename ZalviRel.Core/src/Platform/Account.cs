using ZalviRel.Core.Enums.Accounts;

namespace ZalviRel.Core.Platform;

/// <summary>A person's standing inside ingest. A member of the <see cref="Company"/>.</summary>
public class Account : Models.BaseType
{
    /// <summary>
    /// The Auth subject this login already resolves to. Set when the account is first signed
    /// in; a person who has never signed in has no provider identity yet.
    /// </summary>
    public Guid? ProviderUserId { get; set; }

    /// <summary>
    /// Stored as given here; User.NormaliseEmail is the shown rule for comparing two spellings.
    /// </summary>
    public required string Email { get; set; }
    public string? DisplayName { get; set; }

    /// <summary>
    /// The account's organisation. Nullable only through the bootstrap — a freshly vendor-created
    /// account may be created before it is matched to the company that owns it.
    /// </summary>
    public Guid? CompanyId { get; set; }
    /// <summary>
    /// Null whenever CompanyId is null, so code reading the company has to handle an account that
    /// has none yet.
    /// </summary>
    public Company? Company { get; set; }

    /// <summary>
    /// Separate from IsVendorAdmin, so a check on Role alone misses the vendor flag.
    /// </summary>
    public UserRole Role { get; set; }

    /// <summary>
    /// Vendor master control, additive to <see cref="Role"/> — an Admin can still hold it, which
    /// is exactly what the default account is: an Admin and a Vendor Admin at once. It is the only
    /// way in for the developer and IT, and grants access to everything, including the
    /// vendor-only deletion the ordinary Admin role is not trusted with.
    /// </summary>
    public bool IsVendorAdmin { get; set; }

    /// <summary>
    /// Both dates are null on a new account; a non-null DeactivatedAt marks the account as retired.
    /// </summary>
    public DateTime? LastSignInAt { get; set; }
    public DateTime? DeactivatedAt { get; set; }
}

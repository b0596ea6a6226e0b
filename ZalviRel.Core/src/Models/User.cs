using ZalviRel.Core.Enums.Accounts;

namespace ZalviRel.Core.Models;

/// <summary>An identified operator of the suite (self-named only in this prototype).</summary>
public class User : BaseType
{
    /// <summary>
    /// The upstream identity provider's stable subject id once this person has signed in.
    /// In production the token's <c>sub</c> is this identifier; matching falls back
    /// to email for users not yet linked, and the seed installer links the configured account by
    /// email on first sign-in.
    /// </summary>
    public Guid? ProviderUserId { get; set; }

    /// <summary>
    /// Compare addresses through NormaliseEmail so that case or surrounding spaces do not make two
    /// records.
    /// </summary>
    public required string Email { get; set; }
    public string? DisplayName { get; set; }

    /// <summary>
    /// The operator's profile picture, as a JPEG this library has already squared and
    /// re-encoded — never arbitrary bytes a client chose. Orthogonal to <see cref="Role"/>.
    /// Capped by the column's own <c>bytea</c> width,
    /// not by a <c>[MaxLength]</c> the way <see cref="DisplayName"/> is:
    /// that attribute's length-check is character-based and would never fire against a
    /// <c>byte[]</c>, which is neither a string nor a collection in Npgsql's view.
    /// </summary>
    public byte[] AvatarJpeg { get; set; } = null!;

    /// <summary>
    /// Defaults to the enum's first value when never set.
    /// </summary>
    public UserRole Role { get; set; }

    /// <summary>When this person last signed in successfully. Null until their first ever
    /// sign-in — sign-in is what links <see cref="ProviderUserId"/> to the record.</summary>
    public DateTime? LastSignInAt { get; set; }

    /// <summary>Null while active. An installation retires people rather than deleting them
    /// (project history references <see cref="BaseType.CreatedBy"/>, and a licence is an
    /// account's entitlement — deleting the account would delete a purchase with it).</summary>
    public DateTime? DeactivatedAt { get; set; }

    /// <summary>
    /// The one place an email address is normalised, so creation, import and sign-in can never
    /// disagree about whether two spellings are the same person. Trimming and lower-casing is the
    /// whole rule; nothing clever, because "works for more clients" is preferred over "clean".
    /// Over-HTTP creation already does exactly this, inline, in
    /// <c>EndpointsAdmin</c>; this is that same definition given a name, so the catalog-file
    /// importer — which had nothing at all — cannot drift from it.
    /// </summary>
    public static string NormaliseEmail(string email) => email.Trim().ToLowerInvariant();
}

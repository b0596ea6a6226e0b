using ZalviRel.Core.Configuration;

namespace ZalviRel.Core.Authentication;

/// <summary>
/// Two ends of one token: minted by GoTrue, then verified against the project's JWKS. One
/// source of truth for the issuer and the claim names (<see cref="Subject"/> and
/// <see cref="Email"/>).
/// </summary>
public static class SupabaseJwt
{
    /// <summary>One name for the scheme so a rename can't split the sender from the verifier.</summary>
    public const string SchemeName = "SupabaseBearer";

    /// <summary>The only audience GoTrue puts on a non-admin token.</summary>
    public const string Audience = "authenticated";

    /// <summary>The project's JWT signing algorithm; a token signed any other way is refused.</summary>
    public const string SigningAlgorithm = "ES256";

    /// <summary>The stable Supabase user id — GoTrue's <c>sub</c> claim.</summary>
    public const string Subject = "sub";

    /// <summary>
    /// GoTrue's email claim, read alongside Subject when a verified token is mapped to an operator.
    /// </summary>
    public const string Email = "email";

    /// <summary>
    /// GoTrue's issuer: the project URL plus <c>/auth/v1</c>, exactly what its discovery document
    /// and JWKS ride under, with no trailing slash to mismatch the token's <c>iss</c>.
    /// </summary>
    public static string? Authority(SupabaseOptions options)
    {
        // A null options object is a programming error and throws; an unset BaseUri is an ordinary
        // state and yields null.
        ArgumentNullException.ThrowIfNull(options);
        return options.BaseUri is { } baseUri ? new Uri(baseUri, "auth/v1").AbsoluteUri.TrimEnd('/') : null;
    }
}

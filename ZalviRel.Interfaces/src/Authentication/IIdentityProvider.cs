using ZalviRel.Core.Authentication;

namespace ZalviRel.Interfaces.Authentication;

/// <summary>
/// The hosted identity service as the application sees it: e-mail and password in, an attested
/// principal out — on session creation and on silent renewal alike. Authentication is always
/// remote; for <c>Managed</c> and
/// <c>Hybrid</c> the implementation is the configured remote identity service, never a local
/// verifier or a local list of users.
/// </summary>
/// <remarks>
/// The application works with an OpenID Connect identity provider, described by <c>BASE_URL</c>
/// and optionally <c>IDENTITY_ISSUER_URL</c>. Conventional
/// discovery is <c>{BASE_URL}/.well-known/openid-configuration</c>; a self-hosted service may
/// publish the discovery document on another origin, which <c>IDENTITY_ISSUER_URL</c> declares
/// and verification pins via <c>issuer_verification_mode: issuer_url</c>.
/// Until both are configured at build time this provider is
/// unavailable and sign-in is refused — it never substitutes a local account. <c>LOCAL</c> mode
/// authenticates through one accepted remote application session instead.
/// </remarks>
public interface IIdentityProvider
{
    /// <summary>Whether the remote identity service is configured; when it is not, sign-in is refused.</summary>
    bool IsConfigured {get;}

    /// <summary>
    /// Signs a specific person in — with explicit credentials on the public sign-in endpoint, or
    /// with a server-held account password during tool startup. Request rate limits and bounded
    /// lack-of-progress protection are server-side controls; people's ordinary account lockout and
    /// password policies belong to the identity service. Managed-service outage must not lock a
    /// whole installation.
    /// </summary>
    Task<SignInResult> SignInAsync(string email, string password, CancellationToken cancellationToken = default);

    /// <summary>
    /// Refreshes an unmarked machine session (tool startup). A published principal is
    /// exchanged for a new <c>refresh_token</c>, replacing the old token, or replays through the
    /// 30-second grace window are handled server-side. Refresh submits only the public client ID
    /// and scopes — never a client_secret or a machine JWT. The identity
    /// service has a configured history ceiling; after that ceiling the old answer is fresh
    /// sign-in, never indefinite replay.
    /// </summary>
    Task<SignInResult> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// Changes an ordinary user's provider-held password: the public reauthentication authenticates
    /// the accountholder, and Account Management revokes their issued tokens on a successful change.
    /// Every current window signs its signed-in user out after a successful
    /// change — the server itself under <c>Basic</c>, the local API under <c>Hybrid</c>. Password lists
    /// and administrator enrollment remain unsupported until addressed publicly. The default reports
    /// the change as not supported.
    /// </summary>
    Task<PasswordChangeOutcome> ChangePasswordAsync(
        string email, string currentPassword, string newPassword, CancellationToken cancellationToken = default) =>
        Task.FromResult(PasswordChangeOutcome.NotSupported);
}

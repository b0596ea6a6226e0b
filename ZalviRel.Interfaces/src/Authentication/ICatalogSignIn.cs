using ZalviRel.Core.Authentication;

namespace ZalviRel.Interfaces.Authentication;

/// <summary>
/// Finds-or-creates the catalogue <c>users</c> row for the attested principal at sign-in scope,
/// keyed by the provider-owned <c>user_id</c>. It never
/// attaches an identity by matching e-mail: matching happens only through one
/// exactly-active <c>user_identities</c> row whose provider and subject match, or by writing that
/// row within one catalogue transaction — never by updating users in place. Disabled,
/// duplicate, inconsistent or conflicting active identities fail closed, and a disabled
/// referenced row retains its references, draft, assignment and sessions.
/// One resolver — there is no account-type fork. See this type's remarks for the atomicity
/// contract that a no-invitation provider requires.
/// </summary>
/// <remarks>
/// Narrowed to the two claims a cached session keeps: e-mail and display name descend from sign-in —
/// always available to it, never for the host-signing machine boundary, whose provider reports
/// neither. A published identity independently names the host subject;
/// absent that identity, a host e-mail or changed local name remain spoofable labels rebound
/// by the next sign-in.
/// <para>
/// The resolver owns every
/// identity/access/provisioning effect of sign-in as one catalogue transaction (and, where the
/// provider surface cannot be observed atomically, one bounded reconciler per account authority):
/// disable state; stale e-mail invitations, with a subject-and-e-mail uniqueness alternative owned
/// by the catalogue schema rather than deferred; <c>auth_logins.user_id</c> and an immutable login
/// record per successful authentication; <c>last_login</c>; role assignment; allowed-
/// shooting grants only where today's provisioning narrows them; the temporary host edit
/// grant (until its own issue lands); each distinct identity grant. None of this code lands
/// here — the seam and its atomicity contract do, and the fixture proves the two account authorities
/// agree on why creation stays blocked on the invitation gate.
/// </para>
/// </remarks>
public interface ICatalogSignIn
{
    /// <summary>
    /// Resolves the provider-returned principal to a catalogue identity: finds that catalogue's
    /// established account by <c>user_id</c>, or creates one for the public sign-in endpoint.
    /// Disabled, duplicate, inconsistent, conflicting or otherwise invalid identity state fails
    /// closed without any partial provider or catalogue effect. Publishing one consumer's local
    /// authority never rebinds another machine. One resolver — no
    /// account type, no branch by how a sign-in arrived.
    /// </summary>
    Task<UserSignInResolution> ResolveAsync(
        Guid providerUserId, string email, string displayName, CancellationToken cancellationToken = default);
}

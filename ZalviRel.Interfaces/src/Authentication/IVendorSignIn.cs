using ZalviRel.Core.Authentication;

namespace ZalviRel.Interfaces.Authentication;

/// <summary>
/// Finds-or-creates the <c>accounts</c> row for the attested principal at catalogue-less scope:
/// a host credential or a supplied provider user ID resolves
/// by exact <c>user_id</c>; when provisioning needs a catalogue name, that check still completes
/// before the one host-owned publication and becomes its target. A known identity rebinds at once;
/// an unknown one enters the same finite pending request by provider proof or supervised local name.
/// Ambiguous local names stop without publication. A machine destroy-client remains limited to
/// already-known targets. Account management may still enable or disable an ordinary account, never
/// itself.
/// </summary>
public interface IVendorSignIn
{
    /// <summary>
    /// Resolves the provider-returned principal to one host identity account. An unknown identity
    /// requires provider e-mail proof or this server's matching local user, whose database primary
    /// key makes provisioning idempotent across machines. <see cref="Guid.Empty" /> means none supplied.
    /// </summary>
    Task<AccountSignInResolution> ResolveAsync(
        Guid providerUserId, string email, string displayName, CancellationToken cancellationToken = default);
}

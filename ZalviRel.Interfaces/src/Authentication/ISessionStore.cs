using ZalviRel.Core.Authentication;

namespace ZalviRel.Interfaces.Authentication;

/// <summary>
/// Where a cached authentication session lives while no one is using the application.
/// The desktop holds a local identity-provider refresh token
/// through this boundary; the server's implementation holds a
/// published principal and none.
/// </summary>
/// <remarks>
/// The cache is location- and machine-tagged; moving or copying it elsewhere invalidates the
/// session — this is a property of the binding record. A
/// multi-valued cache keyed by that location and machine is deliberate: ordinary device changes
/// never cost prior device authorizations (session-start invariant for <c>UnboundDeviceTokenGranted</c>;
/// sign-out revocation).
/// </remarks>
public interface ISessionStore
{
    /// <summary>Reads the session, or null when none is cached.</summary>
    Task<StoredSession?> ReadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces whatever session is cached with the given one.
    /// </summary>
    Task WriteAsync(StoredSession session, CancellationToken cancellationToken = default);
    /// <summary>
    /// Removes the cached session, so the next read returns null.
    /// </summary>
    Task ClearAsync(CancellationToken cancellationToken = default);
}

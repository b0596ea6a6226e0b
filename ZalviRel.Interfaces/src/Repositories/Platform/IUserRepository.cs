using ZalviRel.Core.Authentication;
using ZalviRel.Core.Enums.Accounts;
using ZalviRel.Core.Models;

namespace ZalviRel.Interfaces.Repositories.Platform;

/// <summary>
/// User administration — profiles with roles, invitations, and deactivation.
/// </summary>
public interface IUserRepository
{
    /// <summary>
    /// Every user row, oldest first — the admin console's full inventory.
    /// </summary>
    Task<IReadOnlyList<User>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>The user with the given id, or null.</summary>
    Task<User?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// The user tied to the given identity provider user id, or null when that identity has no user
    /// row yet.
    /// </summary>
    Task<User?> GetByProviderUserIdAsync(Guid providerUserId, CancellationToken cancellationToken = default);

    /// <summary>How many users are currently active.</summary>
    Task<int> CountActiveAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves the user for a provider identity at sign-in. The result type, not an exception,
    /// carries how the identity was matched.
    /// </summary>
    Task<UserSignInResolution> ResolveSignInAsync(
        Guid providerUserId, string email, string displayName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates or updates the user row for the provider identity, with the role given by the
    /// caller.
    /// </summary>
    Task<User> UpsertFromAccountAsync(
        Guid providerUserId, string email, string displayName,
        UserRole role, CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds a user with the given role before that person has signed in.
    /// </summary>
    Task<User> InviteAsync(string email, UserRole role, CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves the display name and avatar. A null avatar is allowed, and a null result means no user
    /// was returned.
    /// </summary>
    Task<User?> UpdateProfileAsync(
        Guid id, string displayName, byte[]? avatarJpeg,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The bool is the outcome, so a caller must check it rather than assume the role was applied.
    /// </summary>
    Task<bool> SetRoleAsync(Guid id, UserRole role, CancellationToken cancellationToken = default);

    /// <summary>
    /// Activates or deactivates the user. The bool is the outcome and must be checked.
    /// </summary>
    Task<bool> SetActiveAsync(Guid id, bool active, CancellationToken cancellationToken = default);
}

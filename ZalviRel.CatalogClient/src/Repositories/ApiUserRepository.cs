using System;
using System.Threading;
using System.Threading.Tasks;
using ZalviRel.Core.Authentication;
using ZalviRel.Core.Enums.Accounts;
using ZalviRel.Core.Models;
using ZalviRel.Interfaces.Repositories.Platform;
using ZalviRel.CatalogClient.Http;

namespace ZalviRel.CatalogClient.Repositories;

/// <summary>
/// A host's users, read and resolved through the catalog API, because a desktop host cannot reach the database directly. The
/// lookup by provider id, the account upsert and the invite/role/active administration have no mirror route, so those members
/// report that rather than answer; the report is a statement about this object, not an answer about the user.
/// </summary>
public sealed class ApiUserRepository : IUserRepository
{
    private CatalogHttpClient _catalog;

    /// <summary>
    /// The client is shared, not owned: this repository never disposes it, so its lifetime stays
    /// with whoever registered it.
    /// </summary>
    public ApiUserRepository(CatalogHttpClient client) => _catalog = client;

    /// <inheritdoc/>
    public async Task<User?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
        => await _catalog.GetOrNullAsync<User>($"users/{id}", cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Sign-in resolution goes through the catalog host, which decides whether the person is known;
    /// no local lookup or upsert happens first.
    /// </summary>
    public async Task<UserSignInResolution> ResolveSignInAsync(Guid providerUserId, string? email, string? displayName, CancellationToken cancellationToken = default)
        => await _catalog.PostAsync<SignInRequest, UserSignInResolution>("users/sign-in", new SignInRequest(providerUserId, email, displayName), cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Each member below throws NotSupportedException on every call, whatever the arguments,
    /// because the catalog mirror has no route for it.
    /// </summary>
    public Task<User?> GetByProviderUserIdAsync(Guid providerUserId, CancellationToken cancellationToken = default) => throw CatalogMirror.NotMirrored<IUserRepository>();

    public Task<User> UpsertFromAccountAsync(Guid providerUserId, string email, string displayName, UserRole role, CancellationToken cancellationToken = default) => throw CatalogMirror.NotMirrored<IUserRepository>();

    public Task<User> InviteAsync(string email, UserRole role, CancellationToken cancellationToken = default) => throw CatalogMirror.NotMirrored<IUserRepository>();

    public Task<bool> SetRoleAsync(Guid id, UserRole role, CancellationToken cancellationToken = default) => throw CatalogMirror.NotMirrored<IUserRepository>();

    public Task<bool> SetActiveAsync(Guid id, bool active, CancellationToken cancellationToken = default) => throw CatalogMirror.NotMirrored<IUserRepository>();

    /// <summary>
    /// A missing or refused list is not mapped to empty here: any non-success status throws, and an
    /// empty body throws as well.
    /// </summary>
    public async Task<System.Collections.Generic.IReadOnlyList<User>> GetAllAsync(CancellationToken cancellationToken = default)
        => await _catalog.GetAsync<System.Collections.Generic.List<User>>("users", cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The count comes back as a bare JSON number; an empty or null body throws rather than reading
    /// as zero.
    /// </summary>
    public async Task<int> CountActiveAsync(CancellationToken cancellationToken = default)
        => await _catalog.GetAsync<int>("users/active-count", cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// A 404 answers null, meaning no such user; a 403 still throws, unlike GetByIdAsync, which
    /// turns a refusal into null too.
    /// </summary>
    public async Task<User?> UpdateProfileAsync(Guid id, string displayName, byte[]? avatarJpeg, CancellationToken cancellationToken = default)
        => await _catalog.PostOrNullAsync<ProfileRequest, User>($"users/{id}/profile", new ProfileRequest(displayName, avatarJpeg), cancellationToken).ConfigureAwait(false);
    /// <summary>What a host sends to resolve its signed-in person against the catalog.</summary>
    private sealed record SignInRequest(Guid ProviderUserId, string? Email, string? DisplayName);

    /// <summary>
    /// Both fields travel as sent; a null avatar is posted as null, and the server decides what
    /// that means for the stored picture.
    /// </summary>
    private sealed record ProfileRequest(string? DisplayName, byte[]? AvatarJpeg);
}

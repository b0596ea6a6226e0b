using System.Security.Claims;
using ZalviRel.Core.Authentication;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Enums.Accounts;
using ZalviRel.Core.Models;
using ZalviRel.Interfaces.Authentication;
using ZalviRel.Interfaces.Repositories.Platform;
using ZalviRel.UI.Services.Hosting;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Desktop.Auth;

/// <summary>
/// The desktop shell identifies its operator from the catalog rather than from a server:
/// <see cref="SignInAsync"/> verifies credentials against the catalog, and the first
/// <see cref="AuthenticationState"/> read resolves the persisted session.
///
/// Revocation is observable without a hook inside ISignOutService: the background loop
/// re-reads the user row every interval and republishes anonymous state (firing
/// NotifyAuthenticationStateChanged) the moment deactivation lands.
/// </summary>
public sealed partial class DesktopAuthenticationStateProvider : AuthenticationStateProvider, IDisposable
{
    internal const string AuthenticationType = "ingest.studio.desktop";

    // Five minutes is the longest deactivation is allowed to take to bite.
    private static readonly TimeSpan RevalidationInterval = TimeSpan.FromMinutes(5);

    private static readonly AuthenticationState Anonymous =
        new(new ClaimsPrincipal(new ClaimsIdentity()));

    private readonly IIdentityProvider _identityProvider;
    private readonly IUserRepository _users;
    private readonly ISessionStore _sessions;
    private readonly TimeProvider _clock;
    private readonly ILogger<DesktopAuthenticationStateProvider> _logger;
    private readonly CancellationTokenSource _shutdown = new();

    private AuthenticationState _current;

    /// <summary>
    /// Disables accounts when the deployment configured no identity provider or the
    /// operator hosted the app without accounts. Both routes land on the same anonymous
    /// state and clear any stored session.
    /// </summary>
    public DesktopAuthenticationStateProvider(
        IIdentityProvider identityProvider,
        IUserRepository users,
        ISessionStore sessions,
        TimeProvider clock,
        ILogger<DesktopAuthenticationStateProvider> logger,
        bool accountsEnabled)
    {
        _identityProvider = identityProvider;
        _users = users;
        _sessions = sessions;
        _clock = clock;
        _logger = logger;

        AccountsEnabled = accountsEnabled && identityProvider.IsConfigured;

        if (!AccountsEnabled)
        {
            _current = Anonymous;
            _ = _sessions.ClearAsync();
            return;
        }

        _ = RunRevalidationLoopAsync();
    }

    public bool AccountsEnabled { get; }

    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        if (_current is not null)
        {
            return _current;
        }

        var session = await _sessions.ReadAsync();

        if (session is null || !session.IsValidAt(_clock.GetUtcNow()))
        {
            return _current = Anonymous;
        }

        try
        {
            var account = await _users.GetByIdAsync(session.UserId);

            if (account is null || account.DeactivatedAt is not null)
            {
                await _sessions.ClearAsync();
                return _current = Anonymous;
            }

            return _current = new AuthenticationState(BuildPrincipal(account));
        }
        catch (Exception exception) when (CatalogReachability.IsUnreachable(exception))
        {
            // Cold start against an unreachable catalog: the identity falls back to the
            // stored session.
            return _current = new AuthenticationState(BuildPrincipal(
                session.UserId,
                session.DisplayName,
                session.Email,
                session.Role));
        }
    }

    private async Task RunRevalidationLoopAsync()
    {
        using var timer = new PeriodicTimer(RevalidationInterval, _clock);

        try
        {
            while (await timer.WaitForNextTickAsync(_shutdown.Token))
            {
                if (_current?.User.Identity?.IsAuthenticated != true)
                {
                    continue;
                }

                if (!Guid.TryParse(
                        _current.User.FindFirst(ClaimTypes.NameIdentifier)?.Value,
                        out var userId))
                {
                    continue;
                }

                if (await _sessions.ReadAsync(_shutdown.Token) is null)
                {
                    Publish(Anonymous);
                    continue;
                }

                try
                {
                    var account = await _users.GetByIdAsync(userId, _shutdown.Token);

                    if (account is null || account.DeactivatedAt is not null)
                    {
                        await _sessions.ClearAsync(_shutdown.Token);
                        Publish(Anonymous);
                        continue;
                    }

                    // A role change is republished as soon as the catalog reports it.
                    if (_current.User.FindFirst(ClaimTypes.Role)?.Value != account.Role.ToString())
                    {
                        Publish(new AuthenticationState(BuildPrincipal(account)));
                    }
                }
                catch (Exception exception)
                    when (exception is not OperationCanceledException || CatalogReachability.IsUnreachable(exception, _shutdown.Token))
                {
                    // The current state is kept until the row is readable again.
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Dispose()
    {
        // The window's scope disposes it once as itself and once as AuthenticationStateProvider.
        if (_shutdown.IsCancellationRequested) return;
        _shutdown.Cancel();
        _shutdown.Dispose();
    }

    /// <summary>
    /// Verifies credentials with the identity provider, then resolves the account in the catalog.
    /// The session is written before the catalog is consulted and removed again when sign-in
    /// does not succeed.
    /// </summary>
    public async Task<DesktopSignInError> SignInAsync(
        string email,
        string password,
        CancellationToken cancellationToken = default)
    {
        if (!AccountsEnabled)
        {
            return DesktopSignInError.NotConfigured;
        }

        var normalized = email.Trim().ToLowerInvariant();
        var signIn = await _identityProvider.SignInAsync(normalized, password, cancellationToken);

        if (!signIn.Succeeded)
        {
            return signIn.Failure switch
            {
                SignInFailure.EmailNotConfirmed => DesktopSignInError.EmailNotConfirmed,
                SignInFailure.Unreachable => DesktopSignInError.ProviderUnreachable,
                SignInFailure.NotConfigured => DesktopSignInError.NotConfigured,
                _ => DesktopSignInError.InvalidCredentials
            };
        }

        var identity = signIn.Identity!;

        if (!string.Equals(identity.Email?.Trim().ToLowerInvariant(), normalized, StringComparison.Ordinal))
        {
            return DesktopSignInError.InvalidCredentials;
        }

        // The catalog is asked with the provider's tokens, so the session holds them first.
        var session = new StoredSession(Guid.Empty, identity.ProviderUserId, normalized, identity.DisplayName ?? normalized,
            UserRole.Member, _clock.GetUtcNow(), identity.AccessToken ?? string.Empty, identity.RefreshToken ?? string.Empty, identity.ExpiresAt);
        await _sessions.WriteAsync(session, cancellationToken);

        UserSignInResolution resolution;
        try
        {
            resolution = await _users.ResolveSignInAsync(identity.ProviderUserId, normalized, identity.DisplayName ?? normalized, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            LogSignInFailed(exception);
            await _sessions.ClearAsync(cancellationToken);
            return DesktopSignInError.ProviderUnreachable;
        }

        if (resolution.Outcome == LoginOutcome.Admitted && resolution.User is { } user)
        {
            await _sessions.WriteAsync(
                session with { UserId = user.Id, DisplayName = user.DisplayName ?? normalized, Role = user.Role },
                cancellationToken);
            Publish(new AuthenticationState(BuildPrincipal(user)));
            return DesktopSignInError.None;
        }

        await _sessions.ClearAsync(cancellationToken);
        return resolution.Outcome switch
        {
            LoginOutcome.NotInvited => DesktopSignInError.NotInvited,
            LoginOutcome.Deactivated => DesktopSignInError.Deactivated,
            _ => DesktopSignInError.InvalidCredentials
        };
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        await _sessions.ClearAsync(cancellationToken);
        Publish(Anonymous);
    }

    private void Publish(AuthenticationState state)
    {
        _current = state;
        NotifyAuthenticationStateChanged(Task.FromResult(state));
    }

    private static ClaimsPrincipal BuildPrincipal(User account)
    {
        return BuildPrincipal(account.Id, account.DisplayName, account.Email, account.Role);
    }

    private static ClaimsPrincipal BuildPrincipal(Guid userId, string? displayName, string email, UserRole role)
    {
        var identity = new ClaimsIdentity(
            [
                new Claim(ClaimTypes.NameIdentifier, userId.ToString()),
                new Claim(ClaimTypes.Name, displayName ?? email),
                new Claim(ClaimTypes.Email, email),
                new Claim(ClaimTypes.Role, role.ToString())
            ],
            AuthenticationType);

        return new ClaimsPrincipal(identity);
    }

    [LoggerMessage(Level = LogLevel.Error, Message = "Signing in against the catalog failed; the provisional session was removed.")]
    private partial void LogSignInFailed(Exception exception);
}

using System.Net;
using System.Net.Http.Headers;
using ZalviRel.Core.Authentication;
using ZalviRel.Interfaces.Authentication;
using Microsoft.Extensions.Logging;

namespace ZalviRel.CatalogClient.Http;

/// <summary>
/// Gives the catalog whoever is signed in. It reads the <see cref="ISessionStore"/> on every request, so
/// the bearer is read here rather than bound once at composition.
///
/// When none is signed in, the machine-level token, if one was configured, is sent as the bearer instead;
/// without one the request goes out bearerless.
///
/// The renewal is serialised, so concurrent callers cannot fire simultaneous refreshes that race
/// each other for the rotated refresh token.
/// </summary>
public sealed partial class CatalogTokenHandler : DelegatingHandler
{
    private readonly ISessionStore _sessions;
    private readonly IIdentityProvider _identity;
    private readonly TimeProvider _clock;
    private readonly string? _machineToken;
    private readonly ILogger<CatalogTokenHandler> _logger;

    private readonly SemaphoreSlim _renewal = new(1, 1);

    public CatalogTokenHandler(
        ISessionStore sessions,
        IIdentityProvider identity,
        TimeProvider clock,
        string? machineToken,
        ILogger<CatalogTokenHandler> logger)
    {
        _sessions = sessions;
        _identity = identity;
        _clock = clock;
        // A blank or whitespace-only token counts as none, so a header with an empty bearer is
        // never sent.
        _machineToken = string.IsNullOrWhiteSpace(machineToken) ? null : machineToken.Trim();
        _logger = logger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        var bearer = await ResolveBearerAsync(cancellationToken);
        if (bearer is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        }

        var response = await base.SendAsync(request, cancellationToken);
        // "?" only labels the log line when the request has no URI.
        var path = request.RequestUri?.AbsolutePath ?? "?";

        // A 404 or 409 is an expected answer rather than a failure, so 4xx-as-error is not uniform.
        if (IsFailure(response.StatusCode))
        {
            LogRequestFailed(request.Method.Method, path, (int)response.StatusCode);
        }
        else
        {
            LogRequestSent(request.Method.Method, path, (int)response.StatusCode);
        }

        return response;
    }

    /// <summary>
    /// Any status of 400 or above is a failure except 404 and 409; 1xx to 3xx are logged as sent.
    /// </summary>
    private static bool IsFailure(HttpStatusCode status)
        => (int)status >= 400 && status is not (HttpStatusCode.NotFound or HttpStatusCode.Conflict);

    private async Task<string?> ResolveBearerAsync(CancellationToken cancellationToken)
    {
        var stored = await _sessions.ReadAsync(cancellationToken);
        if (stored is null)
        {
            // Not signed in: the machine-level token (which may itself be none).
            return _machineToken;
        }

        // A renewal that yields nothing, because the session was refused or cleared, falls back to
        // the machine token rather than going out bearerless.
        return !stored.NeedsRefreshAt(_clock.GetUtcNow())
            ? stored.AccessToken
            : await RenewAsync(cancellationToken) ?? _machineToken;
    }

    private async Task<string?> RenewAsync(CancellationToken cancellationToken)
    {
        // Only one renewal runs at a time; callers that wait here re-read the store rather than
        // refreshing again.
        await _renewal.WaitAsync(cancellationToken);
        try
        {
            // Another request may have renewed while this one waited; only refresh if the store says so.
            var current = await _sessions.ReadAsync(cancellationToken);
            // Signed out while waiting for the semaphore; the caller then falls back to the
            // machine token.
            if (current is null)
            {
                return null;
            }

            if (!current.NeedsRefreshAt(_clock.GetUtcNow()))
            {
                return current.AccessToken;
            }

            // The refresh runs without the caller's cancellation so a cancelled request cannot
            // abandon a rotation halfway and lose the new refresh token.
            var refreshed = await _identity.RefreshAsync(current.RefreshToken, CancellationToken.None);
            if (refreshed.Succeeded)
            {
                var identity = refreshed.Identity!;

                // Written with CancellationToken.None for the same reason: once the provider has
                // rotated the tokens, the only copy of the new refresh token is here.
                await _sessions.WriteAsync(
                    current with
                    {
                        AccessToken = identity.AccessToken,
                        RefreshToken = identity.RefreshToken,
                        AccessTokenExpiresAt = identity.ExpiresAt,
                        VerifiedAt = _clock.GetUtcNow(),
                    },
                    CancellationToken.None);

                return identity.AccessToken;
            }

            // A renewal that could not reach the provider proves nothing about the credential, so it is
            // not treated as one that was refused.
            if (refreshed.Failure is SignInFailure.Unreachable)
            {
                LogRenewalUnreachable(refreshed.Failure);
                // The stale access token is still sent; the session is kept so a later request can
                // try the renewal again.
                return current.AccessToken;
            }

            // A refusal is about the credential and not recoverable by trying again; holding it would
            // turn the next requests into renewal round-trips that cannot succeed.
            LogTokenRefused();
            // Clearing the store sends later requests down the signed-out path, so they use the
            // machine token instead of renewing again.
            await _sessions.ClearAsync(cancellationToken);
            return null;
        }
        finally
        {
            _renewal.Release();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The semaphore belongs to this handler, so it is released only when the handler
            // itself is disposed.
            _renewal.Dispose();
        }

        base.Dispose(disposing);
    }

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Catalog request {Method} {Path} was answered {Status}.")]
    private partial void LogRequestFailed(string method, string path, int status);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Catalog request {Method} {Path} → {Status}.")]
    private partial void LogRequestSent(string method, string path, int status);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Could not renew the catalog token ({Failure}); keeping the session.")]
    private partial void LogRenewalUnreachable(SignInFailure failure);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "The catalog token was refused; signing out.")]
    private partial void LogTokenRefused();
}

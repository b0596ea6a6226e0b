/*
 * obtains Google access tokens by posting the refresh token, client id and secret kept in the
 * settings repository to the token endpoint, and caches the result in memory until shortly before
 * it expires. StoreAsync and DisconnectAsync write or blank the refresh token and account in
 * settings, and Forget drops the cached token so the next GetAsync call asks Google for a fresh
 * one.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalviRel.Core.Storage.GoogleDrive;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Storage.GoogleDrive;

namespace ZalviRel.Storage.GoogleDrive;

public sealed class LocalGoogleAccessTokens(ISettingsRepository settings, GoogleDriveHttpClient http, GoogleDriveEndpoints endpoints) : IGoogleAccessTokens
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private string? _accessToken;
    /// <summary>
    /// MinValue makes the expiry check fail, so an empty cache always leads to a refresh.
    /// </summary>
    private DateTimeOffset _accessTokenExpiry = DateTimeOffset.MinValue;

    public async Task<string> GetAsync(CancellationToken cancellationToken = default)
    {
        var cached = _accessToken;
        if (cached is not null && DateTimeOffset.UtcNow < _accessTokenExpiry)
            return cached;    

        // settings are read again on every refresh, so changed credentials are picked up without
        // restarting.
        var clientId = await GetTrimmedAsync("GoogleDriveClientId", cancellationToken);
        var clientSecret = await GetTrimmedAsync("GoogleDriveClientSecret", cancellationToken);
        var refreshToken = await GetTrimmedAsync("GoogleDriveRefreshToken", cancellationToken);
        var auth = new GoogleDriveSettings(clientId, clientSecret, refreshToken, string.Empty, string.Empty);
        if (!auth.IsConnected)
            throw new InvalidOperationException("No Google account is connected.");

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoints.TokenEndpoint)
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = auth.ClientId,
                ["client_secret"] = auth.ClientSecret,
                ["refresh_token"] = auth.RefreshToken,
                ["grant_type"] = "refresh_token"
            })
        };
        using var response = await http.Client.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Google refused the refresh: {(int)response.StatusCode}.", null, response.StatusCode);
        var token = await response.Content.ReadFromJsonAsync<TokenResponse>(Json, cancellationToken);
        var accessToken = token?.AccessToken;
        // this rejects both a null and an empty token.
        if (accessToken is not { Length: > 0 })
            throw new HttpRequestException("Google returned no access token.");
        // e.g. expires_in 3600 keeps the token for 3480 seconds; expires_in 100 (or a missing
        // value, which reads as 0) clamps to 0, so the token is returned once and the next call
        // refreshes.
        _accessToken = accessToken;
        // forget it a couple of minutes early, so a request
        // never goes out with one that's about to go stale
        _accessTokenExpiry = DateTimeOffset.UtcNow.AddSeconds(Math.Max(0, token!.ExpiresIn - 120));
        return accessToken;
    }

    public async Task<bool> IsConnectedAsync(CancellationToken cancellationToken = default)
    {
        var clientId = await GetTrimmedAsync("GoogleDriveClientId", cancellationToken);
        var clientSecret = await GetTrimmedAsync("GoogleDriveClientSecret", cancellationToken);
        var refreshToken = await GetTrimmedAsync("GoogleDriveRefreshToken", cancellationToken);
        // this only checks that the three settings are present and never contacts Google, so true
        // doesn't mean the refresh token is still accepted.
        return !string.IsNullOrWhiteSpace(clientId) && !string.IsNullOrWhiteSpace(clientSecret) && !string.IsNullOrWhiteSpace(refreshToken);
    }

    public async Task StoreAsync(string refreshToken, string account, CancellationToken cancellationToken = default)
    {
        // the cached access token isn't cleared here, so a token from the previous refresh token
        // stays in use until it expires or Forget runs.
        await settings.SetValueAsync("GoogleDriveRefreshToken", refreshToken, cancellationToken);
        await settings.SetValueAsync("GoogleDriveAccount", account, cancellationToken);
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // clearing the cache first stops GetAsync from handing out the old account's token; the
        // client id and secret are kept.
        Forget();
        await settings.SetValueAsync("GoogleDriveRefreshToken", string.Empty, cancellationToken);
        await settings.SetValueAsync("GoogleDriveAccount", string.Empty, cancellationToken);
    }

    public void Forget()
    {
        _accessToken = null;
        _accessTokenExpiry = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// a missing setting comes back as an empty string, not null.
    /// </summary>
    private async Task<string> GetTrimmedAsync(string key, CancellationToken cancellationToken) =>
        (await settings.GetValueAsync(key, cancellationToken))?.Trim() ?? string.Empty;

    private sealed record TokenResponse
    {
        [JsonPropertyName("access_token")]
        public string? AccessToken { get; init; }

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; init; }
    }
}

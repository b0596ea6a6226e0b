using System.Net.Http;
using ZalviRel.CatalogClient.Http;
using ZalviRel.Interfaces.Storage.GoogleDrive;

namespace ZalviRel.CatalogClient.Services;

/// <summary>
/// <see cref="IGoogleAccessTokens"/> for the client, borrowing from the server.
/// </summary>
/// <remarks>
/// The access token is minted by the server on every call, so it is cached here
/// instead of putting a round trip before every use.
/// </remarks>
public sealed class ServerGoogleAccessTokens : IGoogleAccessTokens
{
   CatalogHttpClient _client;

   /// <summary>
   /// When the minted token stops being worth presenting.
   /// </summary>
   DateTimeOffset _accessTokenExpiry;

   /// <summary>
   /// The last access token borrowed from the server; held in memory only and
   /// never written to disk.
   /// </summary>
   string _accessToken;

   public ServerGoogleAccessTokens(CatalogHttpClient client)
   {
      _client = client;
   }

   /// <inheritdoc />
   public async Task<string> GetAsync(CancellationToken cancellationToken = default)
   {
      // A token is reused only while the local deadline holds; past it, or after Forget, the next
      // call borrows a new one.
      if (_accessToken is not null && DateTimeOffset.UtcNow < _accessTokenExpiry)
      {
         return _accessToken;
      }

      // A missing reply means no connected account, and it throws instead of returning null.
      BorrowedToken reply = await _client.GetOrNullAsync<BorrowedToken>(
         "../storage/google/token", cancellationToken)
         ?? throw new InvalidOperationException("No Google account is connected.");

      _accessToken = reply.AccessToken;
      // The expiry is counted from when the reply arrived, not from when the server minted it, and
      // the reply's own lifetime is not read.
      _accessTokenExpiry = DateTimeOffset.UtcNow.AddMinutes(45d);

      return reply.AccessToken;
   }

   /// <inheritdoc />
   public async Task<bool> IsConnectedAsync(CancellationToken cancellationToken = default)
   {
      ConnectionStatus status = await _client.GetOrNullAsync<ConnectionStatus>(
         "../storage/google/status", cancellationToken);

      // A missing status counts as not connected.
      return status?.Connected ?? false;
   }

   /// <inheritdoc />
   public async Task StoreAsync(string refreshToken, string account,
      CancellationToken cancellationToken = default)
   {
      await _client.SendAsync(HttpMethod.Put, "../storage/google/refresh-token",
         new GoogleLink(refreshToken, account), cancellationToken);
   }

   /// <inheritdoc />
   public async Task DisconnectAsync(CancellationToken cancellationToken = default)
   {
      // The cached token is dropped first, so it is gone locally even if the server call then
      // fails.
      Forget();

      await _client.SendAsync(HttpMethod.Put, "../storage/google/refresh-token",
         new GoogleLink(string.Empty, string.Empty), cancellationToken);
   }

   /// <inheritdoc />
   public void Forget()
   {
      _accessToken = null;
      _accessTokenExpiry = default;
   }

   // Wire shapes only.

   sealed record GoogleLink(string RefreshToken, string Account);

   sealed record BorrowedToken(string AccessToken);

   sealed record ConnectionStatus(bool Connected);
}

using System.Net.Http.Json;
using System.Text.Json;
using ZalviRel.Core.Authentication;
using ZalviRel.Core.Configuration;
using ZalviRel.Interfaces.Authentication;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Identity.Providers;

/// <summary>
/// Backs ZalviRel's own sign-in screen with Supabase's
/// password grant, so people authenticate on this site — never on a
/// provider-hosted page.
/// </summary>
public sealed partial class SupabaseIdentityProvider : IIdentityProvider
{
   // One refresh per cookie per request — lifetime is immaterial, so construction stays
   // free of a per-provider HttpClient and its pooling lifetime.
   private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromSeconds(20) };

   // Fallback when the response carries no usable `expires_in`.
   private static readonly TimeSpan DefaultLifetime = TimeSpan.FromHours(1);

   private readonly SupabaseOptions _options;
   private readonly ILogger<SupabaseIdentityProvider> _logger;
   private readonly HttpClient _client;

   /// <summary>Initializes a new instance of the <see cref="SupabaseIdentityProvider"/> class.</summary>
   public SupabaseIdentityProvider(SupabaseOptions options, ILogger<SupabaseIdentityProvider> logger)
      : this(options, logger, Shared)
   {
   }

   internal SupabaseIdentityProvider(SupabaseOptions options, ILogger<SupabaseIdentityProvider> logger,
      HttpClient client)
   {
      _options = options;
      _logger = logger;
      _client = client;
   }

   /// <inheritdoc />
   public bool IsConfigured => _options.IsConfigured;

   /// <inheritdoc />
   public Task<SignInResult> SignInAsync(string email, string password,
      CancellationToken cancellationToken = default) =>
      PostGrantAsync("password", new { email, password }, cancellationToken);

   /// <inheritdoc />
   public Task<SignInResult> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default)
   {
      // Blank tokens are refused locally, without a round trip, and reported the same way as a
      // token the provider rejected.
      if (string.IsNullOrWhiteSpace(refreshToken))
      {
         return Task.FromResult(SignInResult.Failed(SignInFailure.InvalidCredentials));
      }

      return PostGrantAsync("refresh_token", new { refresh_token = refreshToken }, cancellationToken);
   }

   /// <inheritdoc />
   public async Task<PasswordChangeOutcome> ChangePasswordAsync(string email, string currentPassword,
      string newPassword, CancellationToken cancellationToken = default)
   {
      // Supabase asks for the current password before `PUT /auth/v1/user` rotates it, and
      // grants both tokens at once — so a successful sign-in both proves the current
      // password and hands back the bearer the rotation needs.
      SignInResult sign = await PostGrantAsync("password", new { email, password = currentPassword },
         cancellationToken);
      if (!sign.Succeeded)
      {
         // Only outage and missing configuration are told apart; any other sign-in failure,
         // including an unconfirmed e-mail, counts as a wrong current password.
         return sign.Failure == SignInFailure.Unreachable
            ? PasswordChangeOutcome.Unreachable
            : sign.Failure == SignInFailure.NotConfigured
               ? PasswordChangeOutcome.NotConfigured
               : PasswordChangeOutcome.CurrentPasswordWrong;
      }

      // Succeeded implies Identity is set, so the null-forgiving operator is relied on here.
      return await PutPasswordAsync(sign.Identity!.AccessToken, newPassword, cancellationToken);
   }

   private async Task<PasswordChangeOutcome> PutPasswordAsync(string accessToken, string newPassword,
      CancellationToken cancellationToken)
   {
      Uri? baseUri = _options.BaseUri;
      if (baseUri is null)
      {
         return PasswordChangeOutcome.NotConfigured;
      }

      // The base URI needs a trailing slash, or its last path segment is replaced by this relative
      // path.
      var endpoint = new Uri(baseUri, "auth/v1/user");
      using var request = new HttpRequestMessage(HttpMethod.Put, endpoint)
      {
         Content = JsonContent.Create(new { password = newPassword }),
      };
      request.Headers.Add("apikey", _options.PublishableKey);
      request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

      try
      {
         using HttpResponseMessage response = await _client.SendAsync(request, cancellationToken);
         if (response.IsSuccessStatusCode)
         {
            return PasswordChangeOutcome.Changed;
         }

         if ((int)response.StatusCode >= 500 || response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
         {
            LogProviderFailed(endpoint, (int)response.StatusCode);
            return PasswordChangeOutcome.Unreachable;
         }

         // A refusal body that is not JSON throws JsonException and is reported as
         // Unreachable, not as a rejected password.
         await using Stream body = await response.Content.ReadAsStreamAsync(cancellationToken);
         using JsonDocument payload = await JsonDocument.ParseAsync(body, cancellationToken: cancellationToken);
         string? code = ReadErrorCode(payload.RootElement);
         // Only the error code is logged, never the password or the token.
         LogPasswordRefused(code ?? "unknown");

         // A weak or reused password is the visitor's problem, not the provider's.
         return PasswordChangeOutcome.NewPasswordRejected;
      }
      catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
      {
         throw;
      }
      catch (Exception exception) when (exception is HttpRequestException or JsonException or OperationCanceledException)
      {
         LogProviderUnreachable(endpoint, exception);
         return PasswordChangeOutcome.Unreachable;
      }
   }

   private async Task<SignInResult> PostGrantAsync(string grantType, object body,
      CancellationToken cancellationToken)
   {
      Uri? baseUri = _options.BaseUri;
      // Both checks are needed: BaseUri may be set while IsConfigured is still false.
      if (baseUri is null || !_options.IsConfigured)
      {
         return SignInResult.Failed(SignInFailure.NotConfigured);
      }

      // grantType is only ever one of the fixed literals passed in this class, so it is not
      // escaped.
      var endpoint = new Uri(baseUri, "auth/v1/token?grant_type=" + grantType);
      using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
      {
         Content = JsonContent.Create(body),
      };
      // The publishable key is what lets the provider's gateway admit the request — it
      // rejects before it ever reaches Auth, without it.
      request.Headers.Add("apikey", _options.PublishableKey);

      try
      {
         using HttpResponseMessage response = await _client.SendAsync(request, cancellationToken);
         // Server errors and 429 are treated as outages before the body is read, so a throttled
         // sign-in is never reported to the visitor as bad credentials.
         if ((int)response.StatusCode >= 500 || response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
         {
            LogProviderFailed(endpoint, (int)response.StatusCode);
            return SignInResult.Failed(SignInFailure.Unreachable);
         }

         await using Stream responseBody = await response.Content.ReadAsStreamAsync(cancellationToken);
         using JsonDocument payload = await JsonDocument.ParseAsync(responseBody, cancellationToken: cancellationToken);
         // Any other non-success status, 4xx except 429, is read as a refusal by the visitor's
         // credentials.
         return response.IsSuccessStatusCode
            ? ReadIdentity(payload.RootElement)
            : SignInResult.Failed(ReadFailure(payload.RootElement));
      }
      catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
      {
         throw;
      }
      catch (Exception exception) when (exception is HttpRequestException or JsonException or OperationCanceledException)
      {
         LogProviderUnreachable(endpoint, exception);
         return SignInResult.Failed(SignInFailure.Unreachable);
      }
   }

   private static SignInResult ReadIdentity(JsonElement root)
   {
      // A 2xx response without tokens, a user or a Guid id is treated as a provider fault, not as
      // a credential failure.
      if (!root.TryGetProperty("access_token", out JsonElement accessElem) ||
         !root.TryGetProperty("refresh_token", out JsonElement refreshElem) ||
         !root.TryGetProperty("user", out JsonElement userElem) ||
         !userElem.TryGetProperty("id", out JsonElement idElem) ||
         !Guid.TryParse(idElem.GetString(), out Guid identityId))
      {
         return SignInResult.Failed(SignInFailure.Unreachable);
      }

      string? email = userElem.TryGetProperty("email", out JsonElement mailElem) ? mailElem.GetString() : null;
      // An account without an e-mail cannot be signed in, even though the tokens were issued.
      if (string.IsNullOrWhiteSpace(email))
      {
         return SignInResult.Failed(SignInFailure.Unreachable);
      }

      // `user_metadata` is a JSON object the provider fills with whatever the account
      // carries: some producers write `name`, some `full_name`.
      string? displayName = ReadDisplayName(userElem);
      // expires_in must be a positive 32-bit integer; for example 3600 gives expiry one hour from
      // now, while 0, a negative value or a string falls back to DefaultLifetime.
      TimeSpan expiresIn = root.TryGetProperty("expires_in", out JsonElement expElem) &&
         expElem.TryGetInt32(out int seconds) && seconds > 0
            ? TimeSpan.FromSeconds(seconds)
            : DefaultLifetime;

      return SignInResult.Success(new ProviderIdentity(
         identityId,
         email,
         displayName,
         accessElem.GetString() ?? string.Empty,
         refreshElem.GetString() ?? string.Empty,
         DateTimeOffset.UtcNow.Add(expiresIn)));
   }

   // Producers write the display name under several keys; the first non-blank string wins.
   private static string? ReadDisplayName(JsonElement user)
   {
      if (!user.TryGetProperty("user_metadata", out JsonElement metadata) ||
         metadata.ValueKind != JsonValueKind.Object)
      {
         return null;
      }

      // Key order sets precedence: full_name wins over name, name wins over display_name.
      string[] keys = ["full_name", "name", "display_name"];
      foreach (string key in keys)
      {
         if (metadata.TryGetProperty(key, out JsonElement value) &&
            value.ValueKind == JsonValueKind.String)
         {
            string? text = value.GetString();
            // A blank value under an earlier key does not stop the search; the next key is tried.
            if (!string.IsNullOrWhiteSpace(text))
            {
               return text;
            }
         }
      }

      return null;
   }

   private static SignInFailure ReadFailure(JsonElement root)
   {
      string? code = ReadErrorCode(root);
      // Only email_not_confirmed is told apart; every other code, or none at all, means InvalidCredentials.
      return code == "email_not_confirmed" ? SignInFailure.EmailNotConfirmed : SignInFailure.InvalidCredentials;
   }

   // Supabase names the code `error_code` in current releases and `error` in older ones.
   private static string? ReadErrorCode(JsonElement root)
   {
      // When both keys are present, error_code wins; a non-string value under either key makes
      // GetString throw InvalidOperationException.
      return root.TryGetProperty("error_code", out JsonElement code)
         ? code.GetString()
         : root.TryGetProperty("error", out JsonElement error)
            ? error.GetString()
            : null;
   }

   // The endpoint carries no secret — the publishable key travels as a header — so it is
   // safe to log as-is, and it is what tells a handoff from the wrong host apart.
   [LoggerMessage(Level = LogLevel.Warning, Message = "Could not reach the identity provider at {Endpoint}.")]
   private partial void LogProviderUnreachable(Uri endpoint, Exception exception);

   [LoggerMessage(Level = LogLevel.Warning, Message = "The identity provider at {Endpoint} answered {Status}.")]
   private partial void LogProviderFailed(Uri endpoint, int status);

   [LoggerMessage(Level = LogLevel.Information, Message = "The identity provider refused a password change: {ErrorCode}.")]
   private partial void LogPasswordRefused(string errorCode);
}

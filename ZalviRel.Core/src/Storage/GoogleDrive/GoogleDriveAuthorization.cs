using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace ZalviRel.Core.Storage.GoogleDrive;

/// <summary>OAuth-Hilfen für die Installed-App-Anmeldung mit PKCE.</summary>
public static class GoogleDriveAuthorization
{
    /// <summary>Gibt die lokale Rückleitungsadresse für den angegebenen Port zurück.</summary>
    public static string RedirectUri(int port)
        => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"http://127.0.0.1:{port}/");

    /// <summary>Erzeugt einen Proof-Key-Wert für die spätere Tokenanfrage.</summary>
    public static string CreateCodeVerifier()
        => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Derives the S256 challenge: the SHA-256 of the verifier's ASCII bytes, Base64Url-encoded
    /// without padding, which always gives 43 characters.
    /// </summary>
    public static string CreateCodeChallenge(string codeVerifier)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(codeVerifier);
        // A 32-byte verifier encodes to 43 Base64Url characters, which is within the 43 to 128
        // characters PKCE allows.
        return Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));
    }

    /// <summary>CSRF-Wert für die Redirect-Antwort.</summary>
    public static string CreateState() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// Builds the consent URL on <paramref name="authorizationEndpoint"/> (Google's own when none is
    /// given). Offline access with a forced consent prompt is requested so the reply can carry a
    /// refresh token.
    /// </summary>
    public static string BuildAuthorizationUrl(string clientId, string redirectUri,
        string codeChallenge, string state, string authorizationEndpoint = GoogleDriveDefaults.AuthorizationEndpoint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        ArgumentException.ThrowIfNullOrWhiteSpace(redirectUri);
        ArgumentException.ThrowIfNullOrWhiteSpace(codeChallenge);
        ArgumentException.ThrowIfNullOrWhiteSpace(state);

        var query = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["client_id"] = clientId,
            ["redirect_uri"] = redirectUri,
            ["response_type"] = "code",
            ["scope"] = GoogleDriveDefaults.Scope,
            ["code_challenge"] = codeChallenge,
            ["code_challenge_method"] = "S256",
            ["state"] = state,
            ["access_type"] = "offline",
            ["prompt"] = "consent"
        };
        // Both keys and values are percent-encoded, so the redirect URI's colons and slashes and
        // the scope URL reach the endpoint intact.
        var encoded = string.Join('&', query.Select(entry =>
            Uri.EscapeDataString(entry.Key) + "=" + Uri.EscapeDataString(entry.Value)));
        return authorizationEndpoint + "?" + encoded;
    }

    /// <summary>
    /// Missing parameters come back as null, so callers must check the error value and compare the
    /// state before using the code.
    /// </summary>
    public static GoogleDriveRedirect ReadRedirect(string query)
    {
        ArgumentNullException.ThrowIfNull(query);
        var values = System.Web.HttpUtility.ParseQueryString(query);
        return new(values["code"], values["state"], values["error"]);
    }
}

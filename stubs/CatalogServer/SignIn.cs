// Stands in for the Supabase-style sign-in service (GoTrue), which is not part of this code: the
// password and refresh-token grants and the password change, for the accounts in its own settings.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalviRel.Core.Enums.Accounts;
using ZalviRel.Core.Models;

namespace ZalviRel.StandIn;

/// <summary>An account of the sign-in service; its password lives in memory once read from the settings.</summary>
public sealed class Account
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public UserRole Role { get; set; }
    public string? DisplayName { get; set; }
    public bool Confirmed { get; set; } = true;
    public bool Active { get; set; } = true;

    /// <summary>The service's stable user id (the token's <c>sub</c>), derived from the address so it survives restarts.</summary>
    public Guid Id => StableId("account:" + User.NormaliseEmail(Email));

    public static Guid StableId(string text) => new(SHA256.HashData(Encoding.UTF8.GetBytes(text)).AsSpan(0, 16));
}

/// <summary>
/// Issues HS256 access tokens (claims as GoTrue writes them: iss, sub, aud "authenticated", exp, iat,
/// email, role, app_metadata, user_metadata) and rotating refresh tokens, and checks the bearers the
/// other routes receive.
/// </summary>
public sealed class SignIn
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Guid> _refreshTokens = new(StringComparer.Ordinal);
    private readonly byte[] _secret;
    private readonly string _publishableKey;
    private readonly string[] _machineTokens;
    private readonly int _lifetimeSeconds;
    private readonly DateTime _since = DateTime.UtcNow;

    public SignIn(IConfiguration configuration)
    {
        Accounts = configuration.GetSection("Accounts").Get<List<Account>>() ?? [];
        var secret = configuration["Supabase:JwtSecret"];
        _secret = string.IsNullOrEmpty(secret) ? RandomNumberGenerator.GetBytes(32) : Encoding.UTF8.GetBytes(secret);
        _publishableKey = configuration["Supabase:PublishableKey"] ?? "";
        _lifetimeSeconds = configuration.GetValue("Supabase:AccessTokenSeconds", 3600);
        _machineTokens = new[] { configuration["Server:ApiToken"], configuration["Server:CatalogApiToken"] }
            .Where(token => !string.IsNullOrWhiteSpace(token)).Select(token => token!.Trim()).ToArray();
    }

    public IReadOnlyList<Account> Accounts { get; }

    public void Map(WebApplication app)
    {
        app.MapPost("/auth/v1/token", async (HttpRequest request) =>
        {
            if (RefuseKey(request) is { } refused) return refused;
            var body = await ReadObjectAsync(request);
            string? Field(string name) => body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            var issuer = $"{request.Scheme}://{request.Host}/auth/v1";

            switch (request.Query["grant_type"].ToString())
            {
                case "password":
                    var (email, password) = (Field("email"), Field("password"));
                    if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
                        return Error(400, "validation_failed", "missing email or phone");
                    var account = Find(email);
                    if (account is null || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(account.Password), Encoding.UTF8.GetBytes(password)))
                        return Error(400, "invalid_credentials", "Invalid login credentials");
                    if (!account.Confirmed) return Error(400, "email_not_confirmed", "Email not confirmed");
                    return Results.Json(Grant(account, issuer));
                case "refresh_token":
                    Account? holder = null;
                    lock (_gate)
                    {
                        // A refresh token is used once: the grant rotates it.
                        if (Field("refresh_token") is { } token && _refreshTokens.Remove(token, out var id))
                            holder = Accounts.FirstOrDefault(candidate => candidate.Id == id);
                    }
                    return holder is null
                        ? Error(400, "refresh_token_not_found", "Invalid Refresh Token: Refresh Token Not Found")
                        : Results.Json(Grant(holder, issuer));
                default:
                    return Error(400, "unsupported_grant_type", "unsupported_grant_type");
            }
        });

        app.MapPut("/auth/v1/user", async (HttpRequest request) =>
        {
            if (RefuseKey(request) is { } refused) return refused;
            var account = Validate(Bearer(request.Headers.Authorization.ToString()));
            if (account is null) return Error(401, "bad_jwt", "invalid JWT: unable to parse or verify signature, token is expired");
            var body = await ReadObjectAsync(request);
            if (body.TryGetProperty("password", out var value) && value.GetString() is { } password)
            {
                if (password.Length < 6) return Error(422, "weak_password", "Password should be at least 6 characters.");
                if (password == account.Password) return Error(422, "same_password", "New password should be different from the old password.");
                lock (_gate) account.Password = password;
            }

            return Results.Json(UserJson(account));
        });
    }

    /// <summary>True for an unexpired access token of a known account, or a configured machine token.</summary>
    public bool AcceptsBearer(string authorization)
    {
        var token = Bearer(authorization);
        return token is not null
            && (_machineTokens.Any(machine => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(machine), Encoding.UTF8.GetBytes(token)))
                || Validate(token) is not null);
    }

    private Account? Find(string email) => Accounts.FirstOrDefault(account => User.NormaliseEmail(account.Email) == User.NormaliseEmail(email));

    private object Grant(Account account, string issuer)
    {
        var now = DateTimeOffset.UtcNow;
        var refresh = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));
        lock (_gate) _refreshTokens[refresh] = account.Id;
        var claims = new Dictionary<string, object?>
        {
            ["iss"] = issuer, ["sub"] = account.Id, ["aud"] = "authenticated",
            ["exp"] = now.AddSeconds(_lifetimeSeconds).ToUnixTimeSeconds(), ["iat"] = now.ToUnixTimeSeconds(),
            ["email"] = account.Email, ["phone"] = "", ["role"] = "authenticated", ["aal"] = "aal1",
            ["session_id"] = Guid.NewGuid(), ["is_anonymous"] = false,
            ["app_metadata"] = AppMetadata(account), ["user_metadata"] = UserMetadata(account),
        };
        var unsigned = Encode("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8.ToArray()) + "." + Encode(JsonSerializer.SerializeToUtf8Bytes(claims));
        return new Dictionary<string, object?>
        {
            ["access_token"] = unsigned + "." + Encode(HMACSHA256.HashData(_secret, Encoding.ASCII.GetBytes(unsigned))),
            ["token_type"] = "bearer",
            ["expires_in"] = _lifetimeSeconds,
            ["expires_at"] = now.AddSeconds(_lifetimeSeconds).ToUnixTimeSeconds(),
            ["refresh_token"] = refresh,
            ["user"] = UserJson(account),
        };
    }

    private Account? Validate(string? token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 }) return null;
        try
        {
            var expected = HMACSHA256.HashData(_secret, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
            if (!CryptographicOperations.FixedTimeEquals(expected, Base64Url.DecodeFromChars(parts[2]))) return null;
            using var claims = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            var subject = claims.RootElement.GetProperty("sub").GetGuid();
            return claims.RootElement.GetProperty("exp").GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                ? Accounts.FirstOrDefault(account => account.Id == subject)
                : null;
        }
        catch (Exception exception) when (exception is FormatException or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return null;
        }
    }

    /// <summary>The gateway's refusal when the publishable key is missing or wrong, before the request reaches Auth.</summary>
    private IResult? RefuseKey(HttpRequest request)
    {
        var key = request.Headers["apikey"].ToString();
        if (key.Length == 0) return Results.Json(new { message = "No API key found in request" }, statusCode: 401);
        return key == _publishableKey ? null : Results.Json(new { message = "Invalid API key" }, statusCode: 401);
    }

    private Dictionary<string, object?> UserJson(Account account) => new()
    {
        ["id"] = account.Id, ["aud"] = "authenticated", ["role"] = "authenticated", ["email"] = account.Email,
        ["email_confirmed_at"] = account.Confirmed ? _since : null, ["phone"] = "",
        ["app_metadata"] = AppMetadata(account), ["user_metadata"] = UserMetadata(account), ["is_anonymous"] = false,
    };

    private static object AppMetadata(Account account) => new Dictionary<string, object> { ["provider"] = "email", ["providers"] = new[] { "email" }, ["zalvirel_role"] = account.Role.ToString() };

    private static object UserMetadata(Account account) => new Dictionary<string, object?> { ["full_name"] = account.DisplayName };

    private static IResult Error(int status, string code, string message) => Results.Json(new Dictionary<string, object> { ["code"] = status, ["error_code"] = code, ["msg"] = message }, statusCode: status);

    private static string? Bearer(string authorization) =>
        authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? authorization[7..].Trim() : null;

    private static string Encode(byte[] bytes) => Base64Url.EncodeToString(bytes);

    private static async Task<JsonElement> ReadObjectAsync(HttpRequest request)
    {
        try
        {
            using var document = await JsonDocument.ParseAsync(request.Body);
            if (document.RootElement.ValueKind == JsonValueKind.Object) return document.RootElement.Clone();
        }
        catch (JsonException)
        {
        }

        return JsonDocument.Parse("{}").RootElement;
    }
}

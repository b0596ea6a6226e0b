// Stands in for Google's sign-in (the OAuth consent page and token endpoint) and the Drive v3 API,
// which cannot be had here: one Google account from this stand-in's settings (Google:Account,
// Google:QuotaBytes), its files' metadata in memory and their bytes under the storage folder.
using System.Buffers.Text;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;

namespace ZalviRel.StandIn;

/// <summary>A file or folder of the Drive, in Drive's field names; sizes are strings, as Drive writes them.</summary>
public sealed class DriveItem
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string MimeType { get; set; } = "application/octet-stream";
    public List<string>? Parents { get; set; }
    public Dictionary<string, string>? AppProperties { get; set; }
    public string? Size { get; set; }
    public bool Trashed { get; set; }
}

/// <summary>
/// The consent page answers at once with a redirect back to the loopback address carrying a code;
/// the token endpoint exchanges that code (checked against its PKCE challenge) or a refresh token for
/// an access token; the Drive routes want such a token. Folders, lists by query, resumable uploads,
/// downloads and the quota come from what it holds.
/// </summary>
public sealed partial class Google
{
    private const string FolderType = "application/vnd.google-apps.folder";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private readonly object _gate = new();
    private readonly Dictionary<string, (string ClientId, string RedirectUri, string Challenge, DateTime Expires)> _codes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _refreshTokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _accessTokens = new(StringComparer.Ordinal);
    private readonly List<DriveItem> _items = [];
    private readonly Dictionary<string, Upload> _uploads = new(StringComparer.Ordinal);

    private sealed class Upload(DriveItem item, long length)
    {
        public DriveItem Item { get; } = item;
        public long Length { get; } = length;
        public long Received { get; set; }
    }

    public Google(IConfiguration configuration, Bucket bucket)
    {
        Account = configuration["Google:Account"] ?? string.Empty;
        QuotaBytes = configuration.GetValue<long?>("Google:QuotaBytes");
        Folder = Directory.CreateDirectory(Path.Combine(bucket.Root, "google")).FullName;
    }

    public string Account { get; }
    public long? QuotaBytes { get; }
    private string Folder { get; }

    public static void Map(WebApplication app)
    {
        var google = app.Services.GetRequiredService<Google>();
        var root = app.MapGroup("/google");
        root.MapGet("auth", google.Consent);
        root.MapPost("token", google.TokenAsync);

        var drive = root.MapGroup("drive/v3").AddEndpointFilter(google.RequireToken);
        drive.MapGet("about", google.About);
        drive.MapGet("files", google.List);
        drive.MapGet("files/{id}", google.Get);
        drive.MapPost("files", google.CreateAsync);
        // The session address is the upload's credential, so its PUTs carry no token.
        root.MapPost("upload/drive/v3/files", google.BeginUploadAsync).AddEndpointFilter(google.RequireToken);
        root.MapPut("upload/drive/v3/files", google.ReceiveAsync);
    }

    // --- sign-in -------------------------------------------------------------------------------

    private IResult Consent(HttpRequest request)
    {
        var query = request.Query;
        string clientId = query["client_id"].ToString(), redirect = query["redirect_uri"].ToString(), challenge = query["code_challenge"].ToString();
        // Installed apps are sent back to their own machine only.
        if (query["response_type"] != "code" || clientId.Length == 0 || challenge.Length == 0 || query["code_challenge_method"] != "S256"
            || !Uri.TryCreate(redirect, UriKind.Absolute, out var target) || target.Scheme != Uri.UriSchemeHttp || !target.IsLoopback)
        {
            return Results.Text("Error 400: invalid_request. The request names no client, no S256 challenge or no loopback redirect.", statusCode: 400);
        }
        var code = NewToken();
        lock (_gate) _codes[code] = (clientId, redirect, challenge, DateTime.UtcNow.AddMinutes(10));
        return Results.Redirect($"{redirect}{(redirect.Contains('?') ? '&' : '?')}code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(query["state"].ToString())}");
    }

    private async Task<IResult> TokenAsync(HttpRequest request)
    {
        if (!request.HasFormContentType) return OAuthError("invalid_request", "The request is not form-encoded.");
        var form = await request.ReadFormAsync();
        var clientId = form["client_id"].ToString();
        lock (_gate)
        {
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    // A code is good once.
                    if (!_codes.Remove(form["code"].ToString(), out var issued) || issued.Expires < DateTime.UtcNow || issued.ClientId != clientId)
                        return OAuthError("invalid_grant", "Malformed auth code.");
                    if (issued.RedirectUri != form["redirect_uri"]) return OAuthError("redirect_uri_mismatch", "Bad Request");
                    var verifier = form["code_verifier"].ToString();
                    if (verifier.Length == 0 || Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != issued.Challenge)
                        return OAuthError("invalid_grant", "Invalid code verifier.");
                    var refreshToken = NewToken();
                    _refreshTokens[refreshToken] = clientId;
                    return Results.Json(new { access_token = MintAccessToken(), expires_in = 3599, refresh_token = refreshToken, token_type = "Bearer" }, Json);
                case "refresh_token":
                    if (!_refreshTokens.TryGetValue(form["refresh_token"].ToString(), out var owner) || owner != clientId)
                        return OAuthError("invalid_grant", "Token has been expired or revoked.");
                    return Results.Json(new { access_token = MintAccessToken(), expires_in = 3599, token_type = "Bearer" }, Json);
                default:
                    return OAuthError("unsupported_grant_type", "Invalid grant_type: " + form["grant_type"]);
            }
        }
    }

    private string MintAccessToken()
    {
        var token = NewToken();
        _accessTokens[token] = DateTime.UtcNow.AddSeconds(3599);
        return token;
    }

    private async ValueTask<object?> RequireToken(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var header = context.HttpContext.Request.Headers.Authorization.ToString();
        bool valid;
        lock (_gate) valid = header.StartsWith("Bearer ", StringComparison.Ordinal) && _accessTokens.TryGetValue(header[7..], out var expires) && expires > DateTime.UtcNow;
        return valid ? await next(context) : DriveError(401, "Request had invalid authentication credentials.");
    }

    // --- Drive ---------------------------------------------------------------------------------

    private IResult About()
    {
        long used;
        lock (_gate) used = _items.Sum(item => long.TryParse(item.Size, out var size) ? size : 0);
        return Results.Json(new { user = new { emailAddress = Account }, storageQuota = new { limit = QuotaBytes?.ToString(), usage = used.ToString() } }, Json);
    }

    private IResult List(string? q, int? pageSize, string? pageToken)
    {
        var terms = ParseQuery(q ?? string.Empty);
        if (terms is null) return DriveError(400, "Invalid Value");
        if (!int.TryParse(pageToken ?? "0", out var start) || start < 0) return DriveError(400, "Invalid page token");
        var size = Math.Clamp(pageSize ?? 100, 1, 1000);
        lock (_gate)
        {
            var matches = _items.Where(item => terms.All(term => term(item))).ToList();
            var next = start + size < matches.Count ? (start + size).ToString() : null;
            return Results.Json(new { nextPageToken = next, files = matches.Skip(start).Take(size).ToList() }, Json);
        }
    }

    private IResult Get(string id, string? alt)
    {
        DriveItem? item;
        lock (_gate) item = _items.Find(held => held.Id == id);
        if (item is null) return DriveError(404, $"File not found: {id}.");
        if (alt != "media") return Results.Json(item, Json);
        return item.MimeType == FolderType ? DriveError(403, "Only files with binary content can be downloaded.") : Results.File(Path.Combine(Folder, id), "application/octet-stream");
    }

    private async Task<IResult> CreateAsync(HttpRequest request)
    {
        var metadata = await request.ReadFromJsonAsync<DriveItem>(Json);
        lock (_gate)
        {
            if (Created(metadata, 0) is not { } item) return DriveError(404, "File not found: parent.");
            // A file made from metadata alone is empty.
            if (item.MimeType != FolderType) File.WriteAllBytes(Path.Combine(Folder, item.Id!), []);
            _items.Add(item);
            return Results.Json(item, Json);
        }
    }

    private async Task<IResult> BeginUploadAsync(HttpContext context, string? uploadType)
    {
        var request = context.Request;
        if (uploadType != "resumable") return DriveError(400, "Only resumable uploads are taken here.");
        if (!long.TryParse(request.Headers["X-Upload-Content-Length"], out var length) || length < 0) return DriveError(400, "X-Upload-Content-Length is missing.");
        var metadata = await request.ReadFromJsonAsync<DriveItem>(Json);
        var session = NewToken();
        lock (_gate)
        {
            if (Created(metadata, length) is not { } item || item.MimeType == FolderType) return DriveError(400, "The upload names no usable parent or is a folder.");
            _uploads[session] = new Upload(item, length);
        }
        File.WriteAllBytes(Path.Combine(Folder, session), []);
        context.Response.Headers.Location = $"{request.Scheme}://{request.Host}/google/upload/drive/v3/files?uploadType=resumable&upload_id={session}";
        return Results.Ok();
    }

    /// <summary>One chunk of a session: 308 with the bytes held while more are due, the file when complete.</summary>
    private async Task<IResult> ReceiveAsync(HttpRequest request, [FromQuery(Name = "upload_id")] string? session)
    {
        Upload? upload;
        lock (_gate) upload = session is null ? null : _uploads.GetValueOrDefault(session);
        if (upload is null) return DriveError(404, "No such upload session.");
        var from = 0L;
        if (request.Headers.ContentRange.Count > 0)
        {
            if (!ContentRangeHeaderValue.TryParse(request.Headers.ContentRange, out var range) || range.Length != upload.Length || range.From is not { } start)
                return DriveError(400, "Content-Range does not fit the upload.");
            from = start;
        }
        // A chunk that does not begin where the held bytes end is refused with what is held.
        if (from != upload.Received) return Held(upload);
        var part = Path.Combine(Folder, session!);
        await using (var target = new FileStream(part, FileMode.Append))
        {
            await request.Body.CopyToAsync(target);
            upload.Received = target.Length;
        }
        if (upload.Received > upload.Length) return DriveError(400, "More bytes arrived than the upload declared.");
        if (upload.Received < upload.Length) return Held(upload);
        lock (_gate)
        {
            _uploads.Remove(session!);
            File.Move(part, Path.Combine(Folder, upload.Item.Id!));
            _items.Add(upload.Item);
            return Results.Json(upload.Item, Json);
        }
    }

    private static IResult Held(Upload upload)
    {
        var headers = new Dictionary<string, string>();
        if (upload.Received > 0) headers["Range"] = $"bytes=0-{upload.Received - 1}";
        return new ResumeIncomplete(headers);
    }

    /// <summary>A new item from the sent metadata, or null when a parent is not a folder it holds ("root" is the Drive's own).</summary>
    private DriveItem? Created(DriveItem? metadata, long size)
    {
        var parents = metadata?.Parents is { Count: > 0 } named ? named : ["root"];
        if (!parents.All(parent => parent == "root" || _items.Exists(item => item.Id == parent && item.MimeType == FolderType))) return null;
        var mimeType = metadata?.MimeType ?? "application/octet-stream";
        return new DriveItem
        {
            Id = NewToken(), Name = metadata?.Name ?? "Untitled", MimeType = mimeType, Parents = parents,
            AppProperties = metadata?.AppProperties, Size = mimeType == FolderType ? null : size.ToString(),
        };
    }

    /// <summary>
    /// The query terms the program writes, joined by "and": <c>'id' in parents</c>, <c>name='x'</c>,
    /// <c>mimeType='x'</c>, <c>trashed=false</c>. Null for anything else.
    /// </summary>
    private static List<Func<DriveItem, bool>>? ParseQuery(string query)
    {
        var terms = new List<Func<DriveItem, bool>>();
        for (var position = 0; position < query.Length;)
        {
            var match = Term().Match(query, position);
            if (!match.Success || match.Length == 0) return query[position..].Trim().Length == 0 ? terms : null;
            position += match.Length;
            var value = Regex.Replace(match.Groups["value"].Value, @"\\(.)", "$1");
            terms.Add(match.Groups["field"].Value switch
            {
                "parents" => item => item.Parents?.Contains(value) == true,
                "name" => item => item.Name == value,
                "mimeType" => item => item.MimeType == value,
                _ => item => item.Trashed == (match.Groups["flag"].Value == "true"),
            });
        }
        return terms;
    }

    [GeneratedRegex(@"\G\s*(?:'(?<value>(?:[^'\\]|\\.)*)'\s+in\s+(?<field>parents)|(?<field>name|mimeType)\s*=\s*'(?<value>(?:[^'\\]|\\.)*)'|(?<field>trashed)\s*=\s*(?<flag>true|false))\s*(?:\band\b|$)")]
    private static partial Regex Term();

    private static string NewToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));

    private static IResult OAuthError(string error, string description) =>
        Results.Json(new { error, error_description = description }, Json, statusCode: 400);

    private static IResult DriveError(int status, string message) =>
        Results.Json(new { error = new { code = status, message } }, Json, statusCode: status);

    /// <summary>Drive's 308 "Resume Incomplete": no Location, so a client does not follow it.</summary>
    private sealed class ResumeIncomplete(Dictionary<string, string> headers) : IResult
    {
        public Task ExecuteAsync(HttpContext httpContext)
        {
            httpContext.Response.StatusCode = StatusCodes.Status308PermanentRedirect;
            foreach (var (name, value) in headers) httpContext.Response.Headers[name] = value;
            return Task.CompletedTask;
        }
    }
}

/*
 * Stores and fetches files in Google Drive over its REST API, reading credentials and a root
 * folder id from the settings repository and bearer tokens from a token store. GetSettingsAsync
 * and CheckAsync report the connection state, and ExchangeCodeAsync turns an authorization code
 * into a stored refresh token before verifying it with CheckAsync. Folder paths are resolved one
 * segment at a time beneath a root folder that EnsureRootFolderAsync reuses, or finds or creates
 * and then persists. Uploads open a resumable session and send the file in fixed-size chunks, each
 * resuming from the offset Google confirms, and tag every file with a content hash that
 * ListByContentHashAsync reads back. Calls other than the token exchange and the chunk PUTs go
 * through SendAsync and SendRawAsync, which attach the bearer token and turn error responses into
 * HttpRequestException.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalviRel.Core.Storage.GoogleDrive;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Storage.GoogleDrive;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Storage.GoogleDrive;

public sealed partial class GoogleDriveStorage : IGoogleDriveStorage
{
    /// <summary>
    /// Owns the Client that sends every request, including the token exchange and the chunk PUTs,
    /// which use it directly and carry no bearer token.
    /// </summary>
    private GoogleDriveHttpClient _http;
    /// <summary>
    /// Key-value store for the GoogleDrive* credentials and the root folder id; values are always
    /// read through GetTrimmedAsync.
    /// </summary>
    private ISettingsRepository _settings;
    /// <summary>
    /// Supplies the bearer token for each SendRawAsync call, and holds the refresh token that
    /// ExchangeCodeAsync stores.
    /// </summary>
    private IGoogleAccessTokens _tokens;
    private ILogger<GoogleDriveStorage> _logger;
    private GoogleDriveEndpoints _endpoints;

    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive matching, so the response records
    /// bind to Drive's camelCase JSON and the anonymous metadata objects serialise with their names
    /// as written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public GoogleDriveStorage(
        GoogleDriveHttpClient http,
        ISettingsRepository settings,
        IGoogleAccessTokens tokens,
        ILogger<GoogleDriveStorage> logger,
        GoogleDriveEndpoints endpoints)
    {
        _http = http;
        _settings = settings;
        _tokens = tokens;
        _logger = logger;
        _endpoints = endpoints;
    }

    /// <summary>
    /// Each key is read and trimmed, with a missing value becoming empty. The token store is asked
    /// only when the assembled record does not already report itself connected.
    /// </summary>
    public async Task<GoogleDriveSettings> GetSettingsAsync(CancellationToken cancellationToken = default)
    {
        var clientId = await GetTrimmedAsync("GoogleDriveClientId", cancellationToken);
        var clientSecret = await GetTrimmedAsync("GoogleDriveClientSecret", cancellationToken);
        var refreshToken = await GetTrimmedAsync("GoogleDriveRefreshToken", cancellationToken);
        var account = await GetTrimmedAsync("GoogleDriveAccount", cancellationToken);
        var folderId = await GetTrimmedAsync("GoogleDriveRootFolderId", cancellationToken);

        var settings = new GoogleDriveSettings(clientId, clientSecret, refreshToken, account, folderId);
        if (settings.IsConnected) return settings;

        var managed = await _tokens.IsConnectedAsync(cancellationToken);
        // The record is copied with Managed set, so callers see whether the token store holds a
        // connection even when the settings keys are blank.
        return settings with { Managed = managed };
    }

    public async Task<GoogleDriveCheck> CheckAsync(CancellationToken cancellationToken = default)
    {
        var settings = await GetSettingsAsync(cancellationToken);
        // Without a connection no request is made, and the result carries no reason.
        if (settings.IsConnected == false) return new GoogleDriveCheck(false, null, null, null, null);

        try
        {
            // The request asks only for the user's email and the quota. Any failing status throws
            // from SendRawAsync and is caught below, so only cancellation escapes this method.
            using var response = await SendAsync(HttpMethod.Get, "about?fields=user(emailAddress),storageQuota", null, cancellationToken);
            var about = await response.Content.ReadFromJsonAsync<AboutResponse>(Json, cancellationToken);
            return new GoogleDriveCheck(
                true,
                null,
                about?.User?.EmailAddress,
                ParseSize(about?.StorageQuota?.Limit),
                ParseSize(about?.StorageQuota?.Usage));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Describe turns a 401 into a sign-in hint and otherwise passes on the message that
            // DescribeFailureAsync built.
            return new GoogleDriveCheck(false, Describe(exception), null, null, null);
        }
    }

    public async Task<GoogleDriveCheck> ExchangeCodeAsync(string code, string codeVerifier, string redirectUri, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentException.ThrowIfNullOrWhiteSpace(codeVerifier);
        ArgumentException.ThrowIfNullOrWhiteSpace(redirectUri);

        var settings = await GetSettingsAsync(cancellationToken);
        // The client ID is enough: where the secret is held by the server alone it reads empty here,
        // and the proof key stands for it in the exchange.
        if (string.IsNullOrWhiteSpace(settings.ClientId)) return new GoogleDriveCheck(false, null, null, null, null);

        try
        {
            // The exchange is posted as a form straight to the token endpoint rather than through
            // SendRawAsync, because no access token exists yet.
            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoints.TokenEndpoint)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["client_id"] = settings.ClientId,
                    ["client_secret"] = settings.ClientSecret,
                    ["code"] = code,
                    ["code_verifier"] = codeVerifier,
                    ["redirect_uri"] = redirectUri,
                    ["grant_type"] = "authorization_code"
                })
            };
            using var response = await _http.Client.SendAsync(request, cancellationToken);
            if (response.IsSuccessStatusCode == false)
            {
                // The reason comes from the body's error_description or error field when the token
                // endpoint sends one, and otherwise from the bare status.
                var reason = await DescribeFailureAsync(response, cancellationToken);
                return new GoogleDriveCheck(false, reason, null, null, null);
            }

            var token = await response.Content.ReadFromJsonAsync<TokenResponse>(Json, cancellationToken);
            var refreshToken = token?.RefreshToken;
            // A successful answer that lacks a refresh token leaves nothing to store, so the
            // exchange fails with a hint to revoke access and consent again.
            if (string.IsNullOrEmpty(refreshToken))
            {
                return new GoogleDriveCheck(
                    false,
                    "Google returned no refresh token. Remove the application's access in your Google account and sign in again.",
                    null, null, null);
            }

            // The token is stored before the account is known so that CheckAsync below, whose
            // requests take their bearer token from this same store, has something to use.
            await _tokens.StoreAsync(refreshToken, string.Empty, cancellationToken);

            var check = await CheckAsync(cancellationToken);
            // The token is stored a second time only when the check succeeded and returned a
            // non-empty email. A failed check is still returned, and the token stays stored
            // without an account.
            if (check is { Success: true, Account: { Length: > 0 } account })
            {
                await _tokens.StoreAsync(refreshToken, account, cancellationToken);
            }
            return check;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new GoogleDriveCheck(false, Describe(exception), null, null, null);
        }
    }

    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        await _tokens.DisconnectAsync(cancellationToken);
        // Blanking the id makes the next EnsureRootFolderAsync skip the existence check and find
        // or create the default folder again.
        await _settings.SetValueAsync("GoogleDriveRootFolderId", string.Empty, cancellationToken);
    }

    public async Task<string> EnsureFolderAsync(string folderPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);

        var currentId = await EnsureRootFolderAsync(cancellationToken);
        // Both separators count, and empty pieces are dropped, so "a//b\c" yields a, b and c. A
        // path made only of separators yields no segments and returns the root id.
        var segments = folderPath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var segment in segments)
        {
            // Each name is sanitised before lookup, so the folder that is found or created carries
            // the sanitised name, not the raw segment.
            var name = GoogleDriveDefaults.Sanitize(segment);
            currentId = await EnsureFolderUnderAsync(currentId, name, cancellationToken);
        }
        return currentId;
    }

    public async Task<IReadOnlyDictionary<string, GoogleDriveFile>> ListByContentHashAsync(string folderId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderId);

        // Trashed files are excluded. Subfolders are not filtered out here, but they carry no hash
        // property and are skipped below.
        var query = $"'{GoogleDriveDefaults.EscapeQueryLiteral(folderId)}' in parents and trashed=false";
        // Ordinal comparison makes hash matching case-sensitive.
        var byHash = new Dictionary<string, GoogleDriveFile>(StringComparer.Ordinal);
        string? pageToken = null;
        do
        {
            // Pages of up to 1000 are fetched until Drive stops returning a nextPageToken. Only
            // the fields the mapping below reads are requested.
            var path = "files"
                + "?q=" + Uri.EscapeDataString(query)
                + "&fields=nextPageToken,files(id,name,size,trashed,appProperties)"
                + "&spaces=drive"
                + "&pageSize=1000"
                + (pageToken is null ? string.Empty : "&pageToken=" + Uri.EscapeDataString(pageToken));
            using var response = await SendAsync(HttpMethod.Get, path, null, cancellationToken);
            var page = await response.Content.ReadFromJsonAsync<DriveListResponse>(Json, cancellationToken);
            foreach (var file in page?.Files ?? [])
            {
                // Only files tagged by BeginResumableUploadAsync with a non-empty hash are
                // indexed.
                if (file.AppProperties?.GetValueOrDefault("zalviRelContentHash") is { Length: > 0 } hash)
                {
                    // TryAdd keeps the first file seen for a hash, so later duplicates are
                    // ignored. A size missing from the response falls back to 0.
                    byHash.TryAdd(hash, ToFile(file, file.Name ?? string.Empty, 0));
                }
            }
            pageToken = page?.NextPageToken;
        }
        while (string.IsNullOrEmpty(pageToken) == false);
        return byHash;
    }

    public async Task<GoogleDriveFile> UploadFileAsync(string folderId, string localPath, string fileName, string contentHash, IProgress<long>? bytesSent = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderId);
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentException.ThrowIfNullOrWhiteSpace(contentHash);
        // This length is declared to Google when the session opens and reused in every
        // Content-Range. A file that shrinks meanwhile surfaces as the IOException in
        // UploadChunksAsync.
        var file = new FileInfo(localPath);
        if (file.Exists == false) throw new FileNotFoundException($"'{localPath}' does not exist.", localPath);

        var sessionUri = await BeginResumableUploadAsync(folderId, GoogleDriveDefaults.Sanitize(fileName), contentHash, file.Length, cancellationToken);
        return await UploadChunksAsync(sessionUri, file, bytesSent, cancellationToken);
    }

    private async Task<Uri> BeginResumableUploadAsync(string folderId, string fileName, string contentHash, long sizeBytes, CancellationToken cancellationToken)
    {
        // The content hash goes into appProperties under the key that ListByContentHashAsync looks
        // up.
        var metadata = new
        {
            name = fileName,
            parents = new[] { folderId },
            appProperties = new Dictionary<string, string>
            {
                ["zalviRelContentHash"] = contentHash
            }
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoints.ResumableUploadUrl)
        {
            Content = JsonContent.Create(metadata, options: Json)
        };
        // These headers tell Google the total size and type in advance, so each chunk can then
        // name its range against that total.
        request.Headers.Add("X-Upload-Content-Length", sizeBytes.ToString(CultureInfo.InvariantCulture));
        request.Headers.Add("X-Upload-Content-Type", "application/octet-stream");

        // SendRawAsync adds the bearer token and throws on a failing status, so only a successful
        // session start reaches the Location check.
        using var response = await SendRawAsync(request, cancellationToken);
        // The Location header is the session URI to which every chunk is sent.
        return response.Headers.Location
            ?? throw new System.IO.IOException($"Google accepted the upload of '{fileName}' but named no session to send it to.");
    }

    private async Task<GoogleDriveFile> UploadChunksAsync(Uri sessionUri, FileInfo file, IProgress<long>? bytesSent, CancellationToken cancellationToken)
    {
        // One buffer is reused for every chunk, so a chunk is at most UploadChunkBytes long.
        var buffer = new byte[GoogleDriveDefaults.UploadChunkBytes];
        long offset = 0;
        long confirmed = 0;
        using var source = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, GoogleDriveDefaults.UploadChunkBytes, useAsync: true);
        while (true)
        {
            // Cancellation is checked at the top of each pass, because a 308 loops back without
            // passing through any other check.
            cancellationToken.ThrowIfCancellationRequested();
            // A failed attempt may have advanced the stream; every chunk is read from the offset
            // Google actually holds, so a retry is byte-for-byte what the first attempt was.
            source.Position = offset;
            var read = await source.ReadAsync(buffer, cancellationToken);
            // A read of 0 before Google has confirmed the whole file means the file shrank. An
            // empty file reads 0 on its first pass and goes on to a single empty PUT.
            if (read == 0 && file.Length > 0) throw new System.IO.IOException($"'{file.Name}' ended at {offset} bytes although Google expects {file.Length}.");

            using var request = new HttpRequestMessage(HttpMethod.Put, sessionUri)
            {
                Content = new ByteArrayContent(buffer, 0, read)
            };
            // An empty file is sent with no Content-Range, since no valid byte range exists for
            // zero bytes.
            if (file.Length > 0)
            {
                // For example, offset 0, 524288 bytes read and a length of 1000000 give "bytes
                // 0-524287/1000000".
                request.Content.Headers.ContentRange = new ContentRangeHeaderValue(offset, offset + read - 1, file.Length);
            }

            // The session URI is used as given, with no bearer token. A 308 means Google wants
            // more bytes; any other non-success throws.
            using var response = await _http.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (response.StatusCode == HttpStatusCode.PermanentRedirect)
            {
                // Only bytes beyond the last confirmed count are reported, so an acknowledgement
                // that repeats an earlier one never pushes the transfer above 100%.
                var acknowledged = ConfirmedOffset(response);
                if (acknowledged is { } end && end > confirmed)
                {
                    bytesSent?.Report(end - confirmed);
                    confirmed = end;
                }
                // A missing or unreadable Range restarts the upload from byte 0.
                offset = acknowledged ?? 0;
                continue;
            }
            if (response.IsSuccessStatusCode == false)
            {
                var reason = await DescribeFailureAsync(response, cancellationToken);
                throw new System.IO.IOException(reason);
            }

            // The final chunk's bytes were never acknowledged by a 308, so the remainder up to the
            // file length is reported here.
            bytesSent?.Report(file.Length - confirmed);
            var created = await response.Content.ReadFromJsonAsync<DriveFileResponse>(Json, cancellationToken);
            // The local file name and length stand in for any name or size missing from Drive's
            // response.
            return ToFile(created, file.Name, file.Length);
        }
    }

    private static long? ConfirmedOffset(HttpResponseMessage response)
    {
        // "bytes=0-524287": Range names the last byte Google keeps, so the next chunk begins one
        // past it. An absent header on a 308 means none of the session has been stored yet.
        if (response.Headers.TryGetValues("Range", out var values) == false) return null;
        var value = values.FirstOrDefault();
        // A value with no '-', or a non-numeric tail, returns null, which the caller treats like
        // an absent header.
        var separator = value?.LastIndexOf('-') ?? -1;
        if (value is null || separator < 0) return null;
        if (long.TryParse(value[(separator + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var lastByte) == false) return null;
        return lastByte + 1;
    }

    public async Task DownloadFileAsync(string fileId, string localPath, IProgress<long>? bytesReceived = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileId);
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);

        // A bare file name has no directory part, and nothing is created for it.
        var directory = Path.GetDirectoryName(localPath);
        if (directory is { Length: > 0 }) Directory.CreateDirectory(directory);
        // alt=media returns the file's bytes rather than its metadata. SendAsync reads only
        // headers before returning, so the body streams below.
        using var response = await SendAsync(HttpMethod.Get, $"files/{Uri.EscapeDataString(fileId)}?alt=media", null, cancellationToken);
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        // FileMode.Create overwrites any existing file at the path.
        await using var target = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, 8 * 1024 * 1024, useAsync: true);
        var buffer = new byte[80 * 1024];
        int read;
        // Progress is reported as each read's byte count, an increment and not a running total.
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            bytesReceived?.Report(read);
        }
    }

    private async Task<string> EnsureRootFolderAsync(CancellationToken cancellationToken)
    {
        var stored = await GetTrimmedAsync("GoogleDriveRootFolderId", cancellationToken);
        // A stored id is trusted only if the folder still exists and is not trashed; otherwise the
        // default folder is used.
        if (stored.Length > 0 && await FolderExistsAsync(stored, cancellationToken))
        {
            return stored;
        }

        // "root" is the Drive API alias for the user's top-level folder. The id found or created
        // here replaces whatever was stored.
        var defaultRootId = await EnsureFolderUnderAsync("root", "ingest.studio", cancellationToken);
        await _settings.SetValueAsync("GoogleDriveRootFolderId", defaultRootId, cancellationToken);
        return defaultRootId;
    }

    private async Task<string> EnsureFolderUnderAsync(string parentId, string name, CancellationToken cancellationToken)
    {
        // Both literals are escaped before going into the query, and trashed folders are excluded
        // so they are never reused.
        var query = $"'{GoogleDriveDefaults.EscapeQueryLiteral(parentId)}' in parents"
            + $" and name='{GoogleDriveDefaults.EscapeQueryLiteral(name)}'"
            + $" and mimeType='{"application/vnd.google-apps.folder"}'" + " and trashed=false";
        var existing = await ListAsync(query, cancellationToken);
        // When several same-named folders exist, the first one listed is used.
        if (existing.Count > 0) return existing[0].Id;

        // Drive keeps same-named children as distinct folders; two runs racing here create two
        // folders, and the next listing sees both.
        var metadata = new
        {
            name,
            mimeType = "application/vnd.google-apps.folder",
            parents = new[] { parentId }
        };
        using var response = await SendAsync(HttpMethod.Post, "files", JsonContent.Create(metadata, options: Json), cancellationToken);
        var created = await response.Content.ReadFromJsonAsync<DriveFileResponse>(Json, cancellationToken);
        // A created folder without an id cannot serve as a parent for the next segment, so this is
        // an error.
        return created?.Id ?? throw new System.IO.IOException($"Google created the folder '{name}' but returned no id for it.");
    }

    private async Task<bool> FolderExistsAsync(string folderId, CancellationToken cancellationToken)
    {
        try
        {
            // Only id and trashed are requested. A trashed folder counts as unusable, just as a
            // missing one does.
            using var response = await SendAsync(HttpMethod.Get, $"files/{Uri.EscapeDataString(folderId)}?fields=id,trashed", null, cancellationToken);
            var metadata = await response.Content.ReadFromJsonAsync<DriveFileResponse>(Json, cancellationToken);
            // A 404 reaches the catch below as an HttpRequestException and counts as unusable;
            // other failures propagate to the caller.
            return metadata is not null && metadata.Trashed == false;
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            LogFolderUnusable(folderId, exception);
            return false;
        }
    }

    private async Task<IReadOnlyList<GoogleDriveFile>> ListAsync(string query, CancellationToken cancellationToken)
    {
        // Only one page of up to 100 results is read, and no nextPageToken is requested, so
        // further matches are never seen.
        var path = $"files?q={Uri.EscapeDataString(query)}&fields=files(id,name,size,trashed)&spaces=drive&pageSize=100";
        using var response = await SendAsync(HttpMethod.Get, path, null, cancellationToken);
        var page = await response.Content.ReadFromJsonAsync<DriveListResponse>(Json, cancellationToken);
        return (page?.Files ?? []).Select(file => ToFile(file, file.Name ?? string.Empty, 0)).ToList();
    }

    private static GoogleDriveFile ToFile(DriveFileResponse? file, string fallbackName, long fallbackSize)
    {
        // Every file must have an id, since callers use ids as parents and download keys.
        var id = file?.Id ?? throw new System.IO.IOException("Google returned a file without an id.");
        return new GoogleDriveFile(id, file.Name ?? fallbackName, ParseSize(file.Size) ?? fallbackSize);
    }

    /// <summary>
    /// "15" gives 15. NumberStyles.Integer rejects decimals and exponents, so "1.5e9" gives null,
    /// as does a null input.
    /// </summary>
    private static long? ParseSize(string? value) => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bytes) ? bytes : null;

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string relativePath, HttpContent? content, CancellationToken cancellationToken)
    {
        // The path is appended to the base URL by plain string concatenation, so it must already
        // be escaped and carry its query.
        using var request = new HttpRequestMessage(method, _endpoints.ApiBaseUrl + relativePath) { Content = content };
        return await SendRawAsync(request, cancellationToken);
    }

    private async Task<HttpResponseMessage> SendRawAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A token is fetched for every request, so whatever refresh the token store performs is
        // applied per call.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _tokens.GetAsync(cancellationToken));

        // ResponseHeadersRead leaves the body unread, so the caller that owns the returned
        // response must dispose it.
        var response = await _http.Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.IsSuccessStatusCode == false)
        {
            var reason = await DescribeFailureAsync(response, cancellationToken);
            // The body is read for the reason before disposal. The status code rides on the
            // exception for Describe and for the 404 test in FolderExistsAsync.
            response.Dispose();
            throw new HttpRequestException(reason, null, response.StatusCode);
        }
        return response;
    }

    private static async Task<string> DescribeFailureAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // For example "404 Not Found". Trim removes the trailing space when ReasonPhrase is null,
        // giving "404".
        var status = $"{(int)response.StatusCode} {response.ReasonPhrase}".Trim();
        try
        {
            // The body is read in full, and an empty body gives only the status.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (body.Length == 0) return status;

            // A non-JSON body, such as an HTML error page, throws JsonException and falls back to
            // the status.
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // Drive wraps its errors in { "error": { "message": ... } }; the OAuth token endpoint
            // answers with { "error": ..., "error_description": ... } instead.
            if (root.TryGetProperty("error", out var error))
            {
                // The checks run in order: Drive's nested message, then the OAuth
                // error_description, then a bare string error.
                if (error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var message))
                {
                    return status + ": " + message.GetString();
                }
                if (root.TryGetProperty("error_description", out var description))
                {
                    return status + ": " + description.GetString();
                }
                if (error.ValueKind == JsonValueKind.String)
                {
                    return status + ": " + error.GetString();
                }
            }
            // JSON without a usable error field gives only the status.
            return status;
        }
        catch (Exception exception) when (exception is JsonException or System.IO.IOException or ObjectDisposedException)
        {
            return status;
        }
    }

    private static string Describe(Exception exception)
    {
        // Only a 401 carried on an HttpRequestException, as thrown by SendRawAsync, gets the
        // sign-in message.
        if (exception is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized })
        {
            return "The connection to Google has expired or was revoked. Sign in again.";
        }
        return exception.Message;
    }

    /// <summary>
    /// A missing setting and a whitespace-only setting both come back as an empty string.
    /// </summary>
    private async Task<string> GetTrimmedAsync(string key, CancellationToken cancellationToken) => (await _settings.GetValueAsync(key, cancellationToken))?.Trim() ?? string.Empty;

    /// <summary>
    /// The logging source generator fills in this method's body, which is why the class is declared
    /// partial.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "The stored Drive folder {FolderId} is not usable.")]
    private partial void LogFolderUnusable(string folderId, Exception exception);

    /// <summary>
    /// The token endpoint uses snake_case, so each property names its JSON field explicitly instead
    /// of relying on the camelCase defaults.
    /// </summary>
    private sealed record TokenResponse
    {
        [JsonPropertyName("access_token")]
        public string? AccessToken { get; init; }

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; init; }

        [JsonPropertyName("refresh_token")]
        public string? RefreshToken { get; init; }
    }

    /// <summary>
    /// Bound by camelCase names from the about request, which asks only for user(emailAddress) and
    /// storageQuota.
    /// </summary>
    private sealed record AboutResponse
    {
        public AboutUser? User { get; init; }

        public AboutQuota? StorageQuota { get; init; }
    }

    private sealed record AboutUser
    {
        public string? EmailAddress { get; init; }
    }

    /// <summary>
    /// Drive sends both values as strings, and ParseSize converts them.
    /// </summary>
    private sealed record AboutQuota
    {
        public string? Limit { get; init; }

        public string? Usage { get; init; }
    }

    private sealed record DriveListResponse
    {
        public List<DriveFileResponse>? Files { get; init; }

        public string? NextPageToken { get; init; }
    }

    private sealed record DriveFileResponse
    {
        public string? Id { get; init; }

        public string? Name { get; init; }

        // Drive serialises int64 sizes as strings, which is why every caller goes through
        // long.TryParse rather than reading these as numbers.
        public string? Size { get; init; }

        /// <summary>
        /// A response that does not include trashed leaves this false.
        /// </summary>
        public bool Trashed { get; init; }

        /// <summary>
        /// Carries the content hash set at upload, and is requested only by ListByContentHashAsync.
        /// </summary>
        public Dictionary<string, string>? AppProperties { get; init; }
    }
}

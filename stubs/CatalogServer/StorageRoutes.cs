// Stands in for the ZalviRel Server's managed storage and its S3-style bucket, which are not part of
// this code: objects are files under Storage:Folder, reached through addresses the API signs.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;

namespace ZalviRel.StandIn;

/// <summary>The bucket: object files, multipart uploads, preview JPEGs, and the signing of addresses.</summary>
public sealed partial class Bucket
{
    private readonly object _gate = new();
    private readonly byte[] _secret = RandomNumberGenerator.GetBytes(32);
    private readonly Dictionary<string, (string Key, Dictionary<int, string> ETags)> _uploads = new(StringComparer.Ordinal);

    public Bucket(IConfiguration configuration, IHostApplicationLifetime lifetime)
    {
        var folder = configuration["Storage:Folder"];
        Root = string.IsNullOrWhiteSpace(folder) ? Path.Combine(Path.GetTempPath(), "zalvirel-standin-" + Guid.NewGuid().ToString("N")) : Path.GetFullPath(folder);
        QuotaBytes = configuration.GetValue<long?>("Storage:QuotaBytes");
        Lifetime = TimeSpan.FromSeconds(configuration.GetValue("Storage:PresignSeconds", 3600));
        foreach (var part in new[] { "objects", "uploads", "media", "incoming" }) Directory.CreateDirectory(Path.Combine(Root, part));
        // A folder it made up itself goes with it; a configured one is left as it is.
        if (string.IsNullOrWhiteSpace(folder)) lifetime.ApplicationStopped.Register(() => { try { Directory.Delete(Root, true); } catch (IOException) { } });
    }

    public string Root { get; }
    public long? QuotaBytes { get; }
    public TimeSpan Lifetime { get; }
    private string Objects => Path.Combine(Root, "objects");

    /// <summary>The file of an object key, or null for a key that would leave the folder.</summary>
    public string? ObjectPath(string? key) =>
        !string.IsNullOrEmpty(key) && key.Length <= 1024 && !key.Contains('\\') && !key.Contains('\0')
        && key.Split('/').All(segment => segment is { Length: > 0 and <= 255 } and not "." and not "..")
            ? Path.Combine(Objects, key) : null;

    public long UsedBytes() => Directory.EnumerateFiles(Objects, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length);

    public List<string> Keys(string prefix) => Directory.EnumerateFiles(Objects, "*", SearchOption.AllDirectories)
        .Select(file => Path.GetRelativePath(Objects, file).Replace(Path.DirectorySeparatorChar, '/'))
        .Where(key => key.StartsWith(prefix, StringComparison.Ordinal)).Order(StringComparer.Ordinal).ToList();

    // --- signed addresses ----------------------------------------------------------------------

    public string Sign(HttpRequest request, string method, string key, string checksum = "", string upload = "", int part = 0)
    {
        var expires = DateTimeOffset.UtcNow.Add(Lifetime).ToUnixTimeSeconds();
        var query = $"key={Uri.EscapeDataString(key)}&checksum={Uri.EscapeDataString(checksum)}&upload={upload}&part={part}&expires={expires}";
        return $"{request.Scheme}://{request.Host}/bucket?{query}&signature={Signature(method, key, checksum, upload, part, expires)}";
    }

    private string Signature(string method, string key, string checksum, string upload, int part, long expires) =>
        Convert.ToHexString(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes($"{method}\n{key}\n{checksum}\n{upload}\n{part}\n{expires}")));

    private bool Verify(HttpRequest request, out string key, out string checksum, out string upload, out int part)
    {
        var query = request.Query;
        (key, checksum, upload) = (query["key"].ToString(), query["checksum"].ToString(), query["upload"].ToString());
        part = int.TryParse(query["part"], out var number) ? number : 0;
        return long.TryParse(query["expires"], out var expires) && expires >= DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Signature(request.Method, key, checksum, upload, part, expires)), Encoding.ASCII.GetBytes(query["signature"].ToString()));
    }

    // --- bytes in and out --------------------------------------------------------------------

    /// <summary>Writes a body to a scratch file and hashes it on the way: (file, base64 SHA-256).</summary>
    public async Task<(string File, string Checksum)> ReceiveAsync(Stream body)
    {
        var file = Path.Combine(Root, "incoming", Guid.NewGuid().ToString("N"));
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var target = File.Create(file))
        {
            var buffer = new byte[1 << 16];
            for (int read; (read = await body.ReadAsync(buffer)) > 0;)
            {
                hash.AppendData(buffer, 0, read);
                await target.WriteAsync(buffer.AsMemory(0, read));
            }
        }

        return (file, Convert.ToBase64String(hash.GetHashAndReset()));
    }

    public static void Place(string file, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Move(file, target, overwrite: true);
    }

    /// <summary>A signed PUT: a whole object, or one part of a multipart upload (answering its ETag).</summary>
    public async Task<IResult> PutAsync(HttpRequest request)
    {
        if (!Verify(request, out var key, out var signed, out var upload, out var part) || ObjectPath(key) is not { } target)
            return Results.Text("AccessDenied: the signature was rejected or has expired.", statusCode: 403);
        var sent = request.Headers["x-amz-checksum-sha256"].ToString();
        if (sent.Length == 0) return Results.Text("InvalidRequest: the x-amz-checksum-sha256 header is required.", statusCode: 400);
        if (signed.Length > 0 && sent != signed) return Results.Text("AccessDenied: the checksum differs from the one signed.", statusCode: 403);
        var (file, actual) = await ReceiveAsync(request.Body);
        if (actual != sent)
        {
            File.Delete(file);
            return Results.Text("BadDigest: the SHA-256 of the body does not match x-amz-checksum-sha256.", statusCode: 400);
        }

        if (upload.Length == 0)
        {
            Place(file, target);
            return Results.Ok();
        }

        var etag = "\"" + Convert.ToHexString(Convert.FromBase64String(actual).AsSpan(0, 16)).ToLowerInvariant() + "\"";
        lock (_gate)
        {
            if (!_uploads.TryGetValue(upload, out var state) || state.Key != key)
            {
                File.Delete(file);
                return Results.Text("NoSuchUpload", statusCode: 404);
            }

            Place(file, Path.Combine(Root, "uploads", upload, part.ToString()));
            state.ETags[part] = etag;
        }

        request.HttpContext.Response.Headers.ETag = etag;
        return Results.Ok();
    }

    public IResult Get(HttpRequest request) =>
        !Verify(request, out var key, out _, out _, out _) || request.Query["upload"].ToString().Length > 0 ? Results.Text("AccessDenied", statusCode: 403)
        : ObjectPath(key) is { } path && File.Exists(path) ? Results.File(path, "application/octet-stream")
        : Results.Text("NoSuchKey", statusCode: 404);

    public string StartUpload(string key)
    {
        var id = Guid.NewGuid().ToString("N");
        lock (_gate) _uploads[id] = (key, []);
        Directory.CreateDirectory(Path.Combine(Root, "uploads", id));
        return id;
    }

    public bool HasUpload(string key, string upload)
    {
        lock (_gate) return _uploads.TryGetValue(upload, out var state) && state.Key == key;
    }

    /// <summary>Joins the parts in order, when each was received with the ETag the client names.</summary>
    public async Task<IResult> CompleteAsync(string key, string upload, IReadOnlyList<(int Number, string ETag)> parts)
    {
        Dictionary<int, string> received;
        lock (_gate)
        {
            if (!_uploads.Remove(upload, out var state) || state.Key != key || ObjectPath(key) is null) return Results.Text("NoSuchUpload", statusCode: 404);
            received = state.ETags;
        }

        var folder = Path.Combine(Root, "uploads", upload);
        try
        {
            if (parts.Count == 0 || parts.Any(part => received.GetValueOrDefault(part.Number) != part.ETag) || parts.Select(part => part.Number).Distinct().Count() != parts.Count)
                return Results.Text("InvalidPart: a part is missing or its ETag does not match.", statusCode: 400);
            var file = Path.Combine(Root, "incoming", Guid.NewGuid().ToString("N"));
            await using (var target = File.Create(file))
            {
                foreach (var part in parts.OrderBy(part => part.Number))
                {
                    await using var source = File.OpenRead(Path.Combine(folder, part.Number.ToString()));
                    await source.CopyToAsync(target);
                }
            }

            Place(file, ObjectPath(key)!);
            return Results.NoContent();
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    public IResult Abort(string upload)
    {
        bool known;
        lock (_gate) known = _uploads.Remove(upload);
        if (known) Directory.Delete(Path.Combine(Root, "uploads", upload), true);
        return Results.NoContent();
    }

    // --- preview JPEGs by content hash -------------------------------------------------------

    [GeneratedRegex("^[A-Za-z0-9_-]{8,128}$")]
    private static partial Regex HashPattern();

    public string? MediaPath(string hash, bool preview) =>
        HashPattern().IsMatch(hash) ? Path.Combine(Root, "media", hash + (preview ? ".preview.jpg" : ".thumb.jpg")) : null;

    /// <summary>Known: both the thumbnail and the preview are held.</summary>
    public bool HasMedia(string hash) => MediaPath(hash, false) is { } thumb && File.Exists(thumb) && File.Exists(MediaPath(hash, true));

    public async Task<IResult> PutMediaAsync(string hash, bool preview, Stream body)
    {
        if (MediaPath(hash, preview) is not { } target) return Results.Text("Not a content hash.", statusCode: 400);
        var (file, _) = await ReceiveAsync(body);
        var head = new byte[3];
        await using (var stream = File.OpenRead(file)) await stream.ReadAtLeastAsync(head, 3, throwOnEndOfStream: false);
        if (!CatalogRoutes.IsJpeg([.. head, 0]))
        {
            File.Delete(file);
            return Results.Text("The body is not a JPEG.", statusCode: 400);
        }

        Place(file, target);
        return Results.NoContent();
    }
}

/// <summary>The managed-storage API under /api/storage and the bucket route its addresses point at.</summary>
public static class StorageRoutes
{
    private sealed record UploadRequest(string Key, long SizeBytes, string? ChecksumSha256);
    private sealed record PartRequest(int PartNumber, string ChecksumSha256);
    private sealed record PartsRequest(string Key, string UploadId, List<PartRequest> Parts);
    private sealed record FinishedPart(int PartNumber, string ETag, string? ChecksumSha256);
    private sealed record CompleteRequest(string Key, string UploadId, List<FinishedPart> Parts);
    private sealed record AbortRequest(string Key, string UploadId);
    private sealed record GoogleLink(string? RefreshToken, string? Account);
    private static readonly HttpClient GoogleTokens = new();

    /// <summary>The shape the UI's <c>StorageUsage</c> has (not in Core).</summary>
    private sealed record StorageUsage(long UsedBytes, long? QuotaBytes);

    public static void Map(WebApplication app)
    {
        var s = app.Services.GetRequiredService<Store>();
        var bucket = app.Services.GetRequiredService<Bucket>();
        var api = app.MapGroup("/api/storage");
        IResult Json(object value) => Results.Bytes(Store.Serialize(value), "application/json");
        IResult BadKey(string? key) => Results.Text($"'{key}' is not a usable object key.", statusCode: 400);
        IResult? OverQuota(long adding) => bucket.QuotaBytes is { } quota && bucket.UsedBytes() + adding > quota
            ? Results.Json(new { code = "storage.quota_exceeded", message = "The catalog's storage quota would be exceeded." }, statusCode: 409) : null;

        api.MapGet("usage", () => Json(new StorageUsage(bucket.UsedBytes(), bucket.QuotaBytes)));
        api.MapPost("usage/recount", () => Json(new StorageUsage(bucket.UsedBytes(), bucket.QuotaBytes)));
        api.MapPost("sizes", ([FromBody] List<string> keys) => Json(keys.Distinct()
            .Select(key => (key, path: bucket.ObjectPath(key))).Where(entry => entry.path is not null && File.Exists(entry.path))
            .ToDictionary(entry => entry.key, entry => new FileInfo(entry.path!).Length)));
        api.MapGet("text", (string key) => bucket.ObjectPath(key) is { } path
            ? File.Exists(path) ? Results.Bytes(File.ReadAllBytes(path), "application/json; charset=utf-8") : Results.NotFound()
            : BadKey(key));
        api.MapPut("text", async (string key, HttpRequest request) =>
        {
            if (bucket.ObjectPath(key) is not { } path) return BadKey(key);
            var (file, _) = await bucket.ReceiveAsync(request.Body);
            Bucket.Place(file, path);
            return Results.NoContent();
        });
        api.MapGet("list", (string? keyPrefix) => Json(bucket.Keys(keyPrefix ?? "")));
        api.MapDelete("object", (string key) =>
        {
            if (bucket.ObjectPath(key) is not { } path) return BadKey(key);
            File.Delete(path);
            return Results.NoContent();
        });
        api.MapPost("presign/get", ([FromBody] List<string> keys, HttpRequest request) =>
            keys.FirstOrDefault(key => bucket.ObjectPath(key) is null) is { } bad ? BadKey(bad)
            : Json(keys.Distinct().ToDictionary(key => key, key => bucket.Sign(request, "GET", key))));
        api.MapPost("presign/put", ([FromBody] List<UploadRequest> uploads, HttpRequest request) =>
            uploads.FirstOrDefault(upload => bucket.ObjectPath(upload.Key) is null) is { } bad ? BadKey(bad.Key)
            : OverQuota(uploads.Sum(upload => upload.SizeBytes))
            ?? Json(uploads.DistinctBy(upload => upload.Key).ToDictionary(upload => upload.Key, upload => bucket.Sign(request, "PUT", upload.Key, upload.ChecksumSha256 ?? ""))));
        api.MapPost("multipart/start", ([FromBody] UploadRequest upload) =>
            bucket.ObjectPath(upload.Key) is null ? BadKey(upload.Key) : OverQuota(upload.SizeBytes) ?? Json(new { UploadId = bucket.StartUpload(upload.Key) }));
        api.MapPost("multipart/parts", ([FromBody] PartsRequest parts, HttpRequest request) =>
            !bucket.HasUpload(parts.Key, parts.UploadId) ? Results.Text("NoSuchUpload", statusCode: 404)
            : parts.Parts.Any(part => part.PartNumber is < 1 or > 10000) ? Results.Text("Part numbers run from 1 to 10000.", statusCode: 400)
            : Json(parts.Parts.DistinctBy(part => part.PartNumber).ToDictionary(part => part.PartNumber,
                part => bucket.Sign(request, "PUT", parts.Key, part.ChecksumSha256, parts.UploadId, part.PartNumber))));
        api.MapPost("multipart/complete", ([FromBody] CompleteRequest complete) =>
            bucket.CompleteAsync(complete.Key, complete.UploadId, [.. complete.Parts.Select(part => (part.PartNumber, part.ETag))]));
        api.MapPost("multipart/abort", ([FromBody] AbortRequest abort) => bucket.HasUpload(abort.Key, abort.UploadId) ? bucket.Abort(abort.UploadId) : Results.NotFound());

        // Google Drive: the server keeps the link (its account also as the catalog setting) and mints
        // access tokens from its refresh token at Google's token endpoint, here the Google stand-in
        // beside it (GoogleRoutes.cs).
        api.MapGet("google/status", () => s.Run(() => new { Connected = s.Google is not null, Account = s.Google?.Account }));
        api.MapGet("google/token", async (HttpRequest request) =>
        {
            (string RefreshToken, string ClientId)? link = null;
            s.Run(() => { link = s.Google is { } google ? (google.RefreshToken, s.Settings.GetValueOrDefault("GoogleDriveClientId") ?? "") : null; return null; });
            if (link is not { } held) return Results.Text("No Google account is connected.", statusCode: 404);
            using var response = await GoogleTokens.PostAsync($"{request.Scheme}://{request.Host}/google/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = held.ClientId, ["refresh_token"] = held.RefreshToken, ["grant_type"] = "refresh_token",
            }));
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode) return Results.Text($"Google refused the refresh: {body}", statusCode: 502);
            using var token = JsonDocument.Parse(body);
            return Json(new { AccessToken = token.RootElement.GetProperty("access_token").GetString(), ExpiresIn = token.RootElement.GetProperty("expires_in").GetInt32() });
        });
        api.MapPut("google/refresh-token", ([FromBody] GoogleLink link) => s.Run(() =>
        {
            s.Google = string.IsNullOrEmpty(link.RefreshToken) ? null : (link.RefreshToken, link.Account ?? "");
            s.Settings["GoogleDriveAccount"] = s.Google?.Account ?? "";
            return Store.NoContent;
        }));

        app.MapGet("/bucket", (HttpRequest request) => bucket.Get(request));
        app.MapPut("/bucket", (HttpRequest request) => bucket.PutAsync(request));
    }
}

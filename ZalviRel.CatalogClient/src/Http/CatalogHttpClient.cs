using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Exceptions;

namespace ZalviRel.CatalogClient.Http;

/// <summary>
/// A host's named HTTP client against the catalog host. Every repository implementation on the host side calls the catalog API through it;
/// a host has no other way to reach the catalog, because the catalog's database belongs to the catalog host alone.
/// </summary>
public sealed class CatalogHttpClient
{
    private readonly HttpClient _http;

    public CatalogHttpClient(HttpClient http) => _http = http;

    /// <summary>
    /// The client's resolved base address; every request path is relative to it.
    /// </summary>
    public Uri BaseAddress => _http.BaseAddress!;

    /// <summary>
    /// Returns the answered record, or <c>null</c> when the server refuses the call (<c>403</c>) or has no such record (<c>404</c>).
    /// Polling callers treat a missing record as "nothing to show", which is what a refused host should see.
    /// </summary>
    public async Task<T?> GetOrNullAsync<T>(string path, CancellationToken cancellationToken)
        where T : class
    {
        using var response = await _http.GetAsync(path, cancellationToken).ConfigureAwait(false);
        // The status check comes before EnsureSuccessAsync, so 403 and 404 never reach the error
        // mapping.
        if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound) return null;
        await EnsureSuccessAsync(response, HttpMethod.Get, path, cancellationToken).ConfigureAwait(false);
        // A JSON null body also yields null, and the caller cannot tell it apart from 403 or 404.
        return await response.Content.ReadFromJsonAsync<T>(CatalogWireFormat.Json, cancellationToken).ConfigureAwait(false);
    }

    public Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
        => SendAsync<T>(HttpMethod.Get, path, cancellationToken);

    /// <summary>
    /// Returns the response body as text, for a route that answers with a document rather than a record. <c>null</c> when the
    /// server refuses the call (<c>403</c>) or the object does not exist (<c>404</c>).
    /// </summary>
    public async Task<string?> GetTextOrNullAsync(string path, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(path, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound) return null;
        await EnsureSuccessAsync(response, HttpMethod.Get, path, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task<TResult> PostAsync<TBody, TResult>(string path, TBody body, CancellationToken cancellationToken)
        => SendAsync<TBody, TResult>(HttpMethod.Post, path, body, cancellationToken);

    /// <summary>
    /// Like <see cref="PostAsync{TBody,TResult}"/> but returns null when the server answers Not Found, for routes where absence
    /// is an answer rather than an error.
    /// </summary>
    public async Task<TResult?> PostOrNullAsync<TBody, TResult>(string path, TBody body, CancellationToken cancellationToken)
        where TResult : class
    {
        // Only 404 maps to null here; a 403 still throws, unlike the GET variants.
        using var content = JsonContent.Create(body, mediaType: null, options: CatalogWireFormat.Json);
        using var response = await _http.PostAsync(path, content, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        await EnsureSuccessAsync(response, HttpMethod.Post, path, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<TResult>(CatalogWireFormat.Json, cancellationToken).ConfigureAwait(false);
    }

    public async Task<TResult> SendAsync<TBody, TResult>(HttpMethod method, string path, TBody body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path)
        {
            Content = JsonContent.Create(body, mediaType: null, options: CatalogWireFormat.Json),
        };
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A non-success status throws before the body is read; a success with an empty body throws
        // too.
        return await ReadRequiredAsync<TResult>(response, method, path, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Sends a request with a body but reads nothing back — for routes that answer with no content.</summary>
    public Task SendAsync<TBody>(HttpMethod method, string path, TBody body, CancellationToken cancellationToken)
        => SendContentAsync(method, path, JsonContent.Create(body, mediaType: null, options: CatalogWireFormat.Json), cancellationToken);

    /// <summary>Sends a request with no body and no body returned.</summary>
    public Task SendAsync(HttpMethod method, string path, CancellationToken cancellationToken)
        => SendContentAsync(method, path, content: null, cancellationToken);

    /// <summary>Sends a request with no body and reads the record the server answers with.</summary>
    public async Task<TResult> SendAsync<TResult>(HttpMethod method, string path, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        return await ReadRequiredAsync<TResult>(response, method, path, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Whatever content is passed in is disposed along with the request, so the caller must not
    /// reuse it.
    /// </summary>
    public async Task SendContentAsync(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path) { Content = content };
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, method, path, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// GETs a streamed response. The response is returned with its status succeeded; the caller owns it and disposes it once the content
    /// has been consumed.
    /// </summary>
    public async Task<HttpResponseMessage> StreamAsync(string path, CancellationToken cancellationToken)
    {
        // The content is only read after the headers arrive; the response must not be wrapped in
        // using here, since the caller reads it later.
        var response = await _http.GetAsync(path, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        return await KeepIfSucceededAsync(response, path, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Like <see cref="StreamAsync"/> but returns null when the object does not exist (a 404).
    /// </summary>
    public async Task<HttpResponseMessage?> StreamOrNullAsync(string path, CancellationToken cancellationToken)
    {
        var response = await _http.GetAsync(path, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            // Disposing here releases the connection that the unread streamed content would
            // otherwise hold.
            response.Dispose();
            return null;
        }
        return await KeepIfSucceededAsync(response, path, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>A required record, where an empty body is the server breaking its own contract rather than an absent value.</summary>
    private static async Task<T> ReadRequiredAsync<T>(HttpResponseMessage response, HttpMethod method, string path, CancellationToken cancellationToken)
    {
        await EnsureSuccessAsync(response, method, path, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadFromJsonAsync<T>(CatalogWireFormat.Json, cancellationToken).ConfigureAwait(false);
        // For value types default is never null, so this guard only catches an empty body for
        // reference types.
        return body ?? throw Failed(method, path, "the server answered with an empty body");
    }

    private static async Task<HttpResponseMessage> KeepIfSucceededAsync(HttpResponseMessage response, string path, CancellationToken cancellationToken)
    {
        try
        {
            await EnsureSuccessAsync(response, HttpMethod.Get, path, cancellationToken).ConfigureAwait(false);
            return response;
        }
        catch
        {
            // On failure nobody else holds the response, so it must be released before the
            // exception leaves.
            response.Dispose();
            throw;
        }
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, HttpMethod method, string path, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;

        // 409 is the one status with two meanings here: the optimistic concurrency conflict, and the storage quota. The quota refusal
        // names its own code; surfacing it as a concurrency conflict would teach an operator to "reload and retry" something no retry cures.
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            // The body is read whole only to tell the two kinds of 409 apart; the quota code is
            // matched exactly and case-sensitively.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (body.Contains("storage.quota_exceeded", StringComparison.Ordinal))
                throw Failed(method, path, "the catalog's cloud storage is full", response.StatusCode);

            throw new ConcurrencyConflictException(
                "The record was changed by someone else since it was loaded.");
        }

        // 426 is the version gate's refusal: this client is older than the catalog host's minimum for the
        // operation. It is reported as what it is — an update the installation needs — rather than as a bare
        // status code the operator would have to look up.
        if (response.StatusCode == HttpStatusCode.UpgradeRequired)
            throw Failed(method, path, "this installation is older than the catalog server accepts — please update the application", response.StatusCode);

        // The server's detail rides in its body but is not parsed here: a body that is not the expected shape is useful as-is.
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // The detail is capped at 200 characters, so a large HTML error page cannot swamp the
        // message; a 5,000-character body is cut to its first 200.
        var detail = text.Length > 200 ? text[..200] : text;
        throw Failed(
            method,
            path,
            $"the server answered {(int)response.StatusCode} {response.ReasonPhrase}".TrimEnd()
                + (string.IsNullOrWhiteSpace(detail) ? string.Empty : " — " + detail.Trim()),
            response.StatusCode);
    }

    /// <summary>
    /// The status code travels on the exception so callers can branch on it; the 426 and quota
    /// cases carry it, but the empty-body case does not.
    /// </summary>
    private static HttpRequestException Failed(HttpMethod method, string path, string reason, HttpStatusCode? statusCode = null)
        => new($"Catalog request {method} {path} failed: {reason}.", inner: null, statusCode: statusCode);
}

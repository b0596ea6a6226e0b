using System.Net.Http;

namespace ZalviRel.CatalogClient.Http;

/// <summary>
/// A named HTTP client kept as its own type beside <see cref="CatalogHttpClient"/>, so that it is only obtained where it is asked for by
/// type and never by accident where a catalog client is injected.
/// </summary>
public sealed class BucketHttpClient
{
    /// <summary>
    /// The wrapped client is neither copied nor disposed here; its lifetime belongs to whoever
    /// created it.
    /// </summary>
    public BucketHttpClient(HttpClient client) => Client = client;

    /// <summary>The client itself.</summary>
    public HttpClient Client { get; }
}

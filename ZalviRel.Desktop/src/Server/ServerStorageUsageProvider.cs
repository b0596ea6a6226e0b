using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using ZalviRel.CatalogClient.Http;
using ZalviRel.UI.Services.Platform;

namespace ZalviRel.Desktop.Server;

/// <summary>
///     Asks the Server how much storage the library uses.
/// </summary>
/// <remarks>
///     The file system is local to where the Server runs, and the Client and the
///     Server may be on different machines — measuring at the Client would report
///     the Client's disk as the library's size.
/// </remarks>
public sealed class ServerStorageUsageProvider(CatalogHttpClient client) : IStorageUsageProvider
{
    /// <summary>
    /// The leading "../" climbs out of the client's base path, so usage is read from a sibling of
    /// the catalog API.
    /// </summary>
    private const string UsagePath = "../storage/usage";

    private readonly CatalogHttpClient _client = client;

    /// <summary>
    /// Null means the usage could not be read, not that the library is empty.
    /// </summary>
    public Task<StorageUsage?> GetAsync(CancellationToken cancellationToken = default)
    {
        return _client.GetOrNullAsync<StorageUsage>(UsagePath, cancellationToken);
    }

    /// <summary>
    /// Unlike GetAsync, a recount that fails throws instead of returning null, since the caller
    /// asked for fresh work.
    /// </summary>
    public async Task<StorageUsage> RecountAsync(CancellationToken cancellationToken = default)
    {
        return await _client.SendAsync<StorageUsage>(HttpMethod.Post, $"{UsagePath}/recount", cancellationToken);
    }
}

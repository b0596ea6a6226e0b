using System.Threading;
using System.Threading.Tasks;

using ZalviRel.CatalogClient.Http;
using ZalviRel.UI.Services.Platform;

namespace ZalviRel.Desktop.Server;

/// <summary>
///     Reads the licence the running Server is enforcing.
/// </summary>
/// <remarks>
///     Asks the Server rather than reading the file: the Client and the Server
///     can run on different machines, and the Server's licence is the one that
///     decides what can run.
/// </remarks>
public sealed class ServerLicenceProvider(CatalogHttpClient client) : ILicenceProvider
{
    private readonly CatalogHttpClient _client = client;

    /// <summary>
    /// Returns null rather than throwing when the licence cannot be read.
    /// </summary>
    public Task<LicenceSummary?> GetAsync(CancellationToken cancellationToken = default)
    {
        return _client.GetOrNullAsync<LicenceSummary>("licence", cancellationToken);
    }
}

/*
 * Records on the catalog which hosts exist and which shootings each host holds, and reads those
 * records back. Ids go in the path, while host name and render capability are added as query
 * parameters by CatalogQuery. The writes send no body. No notifier is taken, so host and presence
 * changes signal no catalog area.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ZalviRel.CatalogClient.Http;
using ZalviRel.Core.Models.Hosts;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Repositories.Hosts;

namespace ZalviRel.CatalogClient.Repositories;

/// <summary>
/// <see cref="IHostInventoryRepository" /> over the catalog API.
/// </summary>
public sealed class ApiHostInventoryRepository(CatalogHttpClient client) : IHostInventoryRepository
{
    public async Task SetPresenceAsync(Guid hostId, string hostName, Guid shootingId, CancellationToken cancellationToken = default)
    {
        // The host name is added to the query, so a presence call also carries the host's current
        // name along with the two ids in the path.
        var path = new CatalogQuery($"hosts/{hostId}/presence/{shootingId}")
            .Add("hostName", hostName);

        // ToString yields the path with its query appended, and that string is what the request
        // addresses.
        await client.SendAsync(HttpMethod.Put, path.ToString(), cancellationToken);
    }

    public async Task TouchHostAsync(Guid hostId, string name, bool? canRender = null, CancellationToken cancellationToken = default)
    {
        var path = new CatalogQuery($"hosts/{hostId}")
            .Add("hostName", name)
            .Add("canRender", canRender);

        await client.SendAsync(HttpMethod.Put, path.ToString(), cancellationToken);
    }

    public async Task RemovePresenceAsync(Guid hostId, Guid shootingId, CancellationToken cancellationToken = default) =>
        await client.SendAsync(HttpMethod.Delete, $"hosts/{hostId}/presence/{shootingId}", cancellationToken);

    public async Task<IReadOnlyList<ShootingPresence>> GetPresenceForShootingAsync(Guid shootingId, CancellationToken cancellationToken = default) =>
        await client.GetAsync<List<ShootingPresence>>($"hosts/for-shooting/{shootingId}", cancellationToken);

    public async Task<IReadOnlyList<HostInventoryEntry>> GetHostsAsync(CancellationToken cancellationToken = default) =>
        await client.GetAsync<List<HostInventoryEntry>>("hosts", cancellationToken);
}

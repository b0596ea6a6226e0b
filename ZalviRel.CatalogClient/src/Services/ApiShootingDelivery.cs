/*
 * Sends a shooting's delivery actions to the server through the catalog HTTP client. Each method
 * builds its route from the shooting id, so all three calls target the same delivery resource.
 * Delivery and the client mail are POSTs, and the mail action is a sub-path of the delivery route.
 * Status is read with a GET whose result may be null.
 */
using ZalviRel.CatalogClient.Http;
using ZalviRel.Core.Delivery;
using ZalviRel.Interfaces.Delivery;

namespace ZalviRel.CatalogClient.Services;

/// <summary>
/// <see cref="IShootingDeliveryService"/> over the server, so the app pushes a finished shooting to clients.
/// </summary>
public sealed class ApiShootingDelivery : IShootingDeliveryService
{
    private CatalogHttpClient client;

    public ApiShootingDelivery(CatalogHttpClient client)
    {
        this.client = client;
    }

    public async Task<ShootingDeliveryResult> DeliverAsync(Guid shootingId, CancellationToken cancellationToken = default) =>
        await client.SendAsync<ShootingDeliveryResult>(HttpMethod.Post, $"shootings/{shootingId}/delivery", cancellationToken);

    public async Task<ClientMailResult> SendClientMailAsync(Guid shootingId, CancellationToken cancellationToken = default) =>
        await client.SendAsync<ClientMailResult>(HttpMethod.Post, $"shootings/{shootingId}/delivery/client-mail", cancellationToken);

    /// <summary>
    /// Unlike the two actions, this can return null; when it does is decided by GetOrNullAsync.
    /// </summary>
    public async Task<ShootingDeliveryStatus?> GetStatusAsync(Guid shootingId, CancellationToken cancellationToken = default) =>
        await client.GetOrNullAsync<ShootingDeliveryStatus>($"shootings/{shootingId}/delivery", cancellationToken);
}

using ZalviRel.Core.Delivery;

namespace ZalviRel.Interfaces.Delivery;

/// <summary>Coordinates a shooting's bounded derivative, gallery, web-page and client-mail outputs.</summary>
public interface IShootingDeliveryService
{
    /// <summary>
    /// Produces the shooting's bounded derivatives, gallery and web-page outputs; the client mail
    /// is sent separately through SendClientMailAsync.
    /// </summary>
    Task<ShootingDeliveryResult> DeliverAsync(
        Guid shootingId, CancellationToken cancellationToken = default);

    /// <summary>Composes and sends the one customer mail from the shooting's already-prepared delivery set.</summary>
    Task<ClientMailResult> SendClientMailAsync(
        Guid shootingId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reports how far the shooting's delivery has got.
    /// </summary>
    Task<ShootingDeliveryStatus> GetStatusAsync(
        Guid shootingId, CancellationToken cancellationToken = default);
}

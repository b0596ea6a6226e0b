namespace ZalviRel.Core.Delivery;

/// <summary>
/// CollectionId, Url and AccessCode are nullable because outcomes other than Created and Updated may have no
/// collection to report.
/// </summary>
public sealed record ShootingDeliveryResult(
    ShootingDeliveryOutcome Outcome,
    Guid? CollectionId,
    string? Url,
    string? AccessCode,
    int Items);

/// <summary>
/// AccessCode and its expiry are both nullable, so a gallery can exist without any access code.
/// </summary>
public sealed record ShootingDeliveryStatus(
    Guid CollectionId,
    string Slug,
    string Url,
    string? AccessCode,
    DateTime? AccessCodeExpiresAt,
    int Items,
    int ClientPicks,
    DateTime? ClientSubmittedAt,
    DateTime? LastOpenedAt,
    DateTime? DeliveredAt);

using ZalviRel.Core.Platform;

namespace ZalviRel.UI.Services.Platform;

/// <summary>
/// The current licence as shown in the licence section: the tier plus the seat model, expiry
/// and the asset limits currently in force — each <c>null</c> where unlimited. A small
/// display projection, so the console stays ignorant of the licence state machine's types.
/// </summary>
public sealed record LicenceSummary(
    FeatureTier FeatureTier,
    SeatModel SeatModel,
    DateTime? ValidUntil,
    int? PortfolioImageLimit,
    int? GalleryImageLimit,
    int? GalleryVideoSecondsPerClip);

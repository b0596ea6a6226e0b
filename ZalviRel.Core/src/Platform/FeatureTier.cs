using ZalviRel.Core.Catalog;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Configuration.Settings;

namespace ZalviRel.Core.Platform;

/// <summary>
/// Feature gating shows the lock on the tile and the upgrade card on
/// entry; Pro presents almost the whole window and guides the rest to
/// Ultra, which is the same application with every switch on.
/// </summary>
public enum FeatureTier
{
    /// <summary>
    /// Presents almost every feature; the rest show a lock and an upgrade card.
    /// </summary>
    Pro,
    /// <summary>
    /// Every feature switch on.
    /// </summary>
    Ultra
}

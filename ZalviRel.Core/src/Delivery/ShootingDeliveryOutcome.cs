using ZalviRel.Core.Enums.Accounts;
using ZalviRel.Core.Models;

namespace ZalviRel.Core.Delivery;

/// <summary>
/// Result of delivering a shooting's picks to a client collection.
/// </summary>
public enum ShootingDeliveryOutcome
{
    /// <summary>A fresh collection was created with the picks.</summary>
    Created,

    /// <summary>An open collection was amended with the keepers.</summary>
    Updated,

    /// <summary>Nothing is picked: a shooting never delivers empty.</summary>
    NoKeepers,

    /// <summary>
    /// The shooting does not exist, so no collection was touched.
    /// </summary>
    NotFound,
    Uploaded,
    NotConfigured,
    Failed,
    NoFiles,
}

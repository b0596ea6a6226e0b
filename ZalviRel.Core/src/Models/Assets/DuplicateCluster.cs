using ZalviRel.Core.Models.Shootings;

namespace ZalviRel.Core.Models.Assets;

/// <summary>
/// One group of near-duplicate assets within a shooting.
/// </summary>
public class DuplicateCluster : BaseType
{
    /// <summary>
    /// A cluster never spans shootings.
    /// </summary>
    public Guid ShootingId { get; set; }
    public Shooting Shooting { get; set; } = null!;

    public ICollection<Asset> Assets { get; set; } = new List<Asset>();
}

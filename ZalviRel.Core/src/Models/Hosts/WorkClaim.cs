using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Work;

namespace ZalviRel.Core.Models.Hosts;

/// <summary>
/// Who holds the lease on a shooting's host work, and until when. <see cref="WorkRun"/>
/// records are the lasting history; claims are transient.
/// </summary>
public class WorkClaim
{
    /// <summary>
    /// Keyed by shooting and kind together with the host; a claim past ExpiresAt no longer holds
    /// the lease.
    /// </summary>
    public Guid ShootingId { get; set; }

    /// <summary>
    /// Navigation for queries that need the shooting's title.
    /// </summary>
    public Shooting Shooting { get; set; } = null!;

    public HostWorkKind Kind { get; set; }
    public Guid HostId { get; set; }
    public DateTime ExpiresAt { get; set; }
}

using ZalviRel.Core.Work;

namespace ZalviRel.Core.Models.Hosts;

/// <summary>
/// One finished or abandoned host-work run, kept with its shooting's title and host's
/// name. Progress counts <see cref="Done"/> up to <see cref="Total"/>.
/// </summary>
public class WorkRun
{
    public Guid Id { get; set; }
    /// <summary>
    /// Kind, shooting and host ids are stored alongside copied title and name, so the run still
    /// reads after renames.
    /// </summary>
    public HostWorkKind Kind { get; set; }
    public Guid ShootingId { get; set; }
    public required string ShootingTitle { get; set; }
    public Guid HostId { get; set; }
    public required string HostName { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Null while the run has no finish time; Outcome is likewise null until one is recorded.
    /// </summary>
    public DateTime? FinishedAt { get; set; }
    /// <summary>
    /// Done counts up to Total; both stay zero until the run knows its size.
    /// </summary>
    public int Done { get; set; }
    public int Total { get; set; }
    public WorkRunOutcome? Outcome { get; set; }
}

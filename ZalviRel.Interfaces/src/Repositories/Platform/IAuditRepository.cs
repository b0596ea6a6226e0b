using ZalviRel.Core.Models;

namespace ZalviRel.Interfaces.Repositories.Platform;

/// <summary>
/// The audit trail: append-only records of consequential state changes — crop/rotate saves, tags,
/// shooting visibility toggles, launch/close/archive/clear, imports, material changes.
/// </summary>
public interface IAuditRepository
{
    /// <summary>The most recent audit entries, newest first, up to <paramref name="limit"/>.</summary>
    /// <remarks>
    /// The read for the Audit screen.
    /// </remarks>
    Task<IReadOnlyList<AuditEntry>> GetRecentAsync(int limit, CancellationToken cancellationToken = default);
}

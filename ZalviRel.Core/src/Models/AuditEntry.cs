using ZalviRel.Core.Enums.Accounts;

namespace ZalviRel.Core.Models;

/// <summary>
/// One account-administration event — a person created, amended, given or lost a role, or
/// deactivated, with who did it and when.
///
/// Distinct from the existing project-history events, which record what was done to media:
/// those keep their own records. This one covers account administration, for which Phase A1
/// deliberately recorded nothing at all.
/// </summary>
/// <remarks>
/// Names are snapshotted as text rather than joined at read time. The people referenced here
/// are retired, and a history that renames its past when someone is retired is not a history.
/// </remarks>
public class AuditEntry
{
    /// <summary>
    /// A plain Guid rather than BaseType, so an entry carries none of the shared base columns.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>When it happened — UTC.</summary>
    public DateTime At { get; set; }

    /// <summary>Who did it. Nullable only because an action with no signed-in actor is representable.</summary>
    public Guid? AccountId { get; set; }

    /// <summary>
    /// Required, and stored as text at the time of the action, so a later rename or retirement does
    /// not change past entries.
    /// </summary>
    public required string AccountName { get; set; } = null!;

    /// <summary>
    /// Together with TargetType and TargetId this records what was done to which row.
    /// </summary>
    public AuditAction Action { get; set; }

    /// <summary>What kind of thing was acted on. Stored, not derived — see <see cref="AuditTargetType"/>.</summary>
    public AuditTargetType TargetType { get; set; }

    /// <summary>
    /// A bare id with no navigation, so it stays valid after the target is retired.
    /// </summary>
    public Guid TargetId { get; set; }

    /// <summary>
    /// A snapshot of the target's name taken at the time, for the same reason as AccountName.
    /// </summary>
    public required string TargetName { get; set; } = null!;
}

/*
 * Audit vocabulary: the action taken, the kind of record it touched, and how a login attempt
 * ended.
 */
namespace ZalviRel.Core.Enums.Accounts;

public enum AuditAction
{
    Deleted,
    Purged,
    Published,
    Unpublished,
    AccessCodeIssued,
    RoleChanged,
    Deactivated,
    Reactivated,
    Invited
}

/// <summary>
/// Kinds of record an audit entry can point at, from clients to users.
/// </summary>
public enum AuditTargetType
{
    Client,
    Project,
    Shooting,
    Collection,
    UploadAccess,
    User
}

public enum LoginOutcome
{
    Admitted,

    /// <summary>Valid identity provider login, but no Studio profile.</summary>
    NotInvited,

    Deactivated
}

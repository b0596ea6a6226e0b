/*
 * Roles a user can hold. Member is 0, the default role.
 */
namespace ZalviRel.Core.Enums.Accounts;

public enum UserRole
{
    Member,
    Admin,
    Customer,
}

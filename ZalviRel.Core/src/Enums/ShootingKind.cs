namespace ZalviRel.Core.Enums;

/// <summary>
/// What a shooting holds; Unsorted gathers files not yet assigned.
/// </summary>
public enum ShootingKind
{
    Photo,
    Unsorted,
    Video,

    /// <summary>Material from outside the studio's own shoots, named by its title alone.</summary>
    External
}

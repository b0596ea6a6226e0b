namespace ZalviRel.Core.Enums;

/// <summary>
/// What a shooting holds; Unsorted gathers files not yet assigned.
/// </summary>
public enum ShootingKind
{
    Photo,
    Unsorted,
    Video
}

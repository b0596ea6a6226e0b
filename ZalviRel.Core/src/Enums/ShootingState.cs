namespace ZalviRel.Core.Enums;

/// <summary>
/// Where a shooting is in its work: the moves between them are ShootingLifecycle's.
/// </summary>
public enum ShootingState
{
    Ingested,
    Editing,
    Done,
    Archived
}

using ZalviRel.Core.Editing.Resolve;

namespace ZalviRel.Core.Ingest.Folders;

/// <summary>The outcome of moving one shooting's folder: the folder it is in now, and the
/// renamed Resolve project where the move renamed one.</summary>
public sealed record ShootingFolderMoveResult(
    ShootingFolderMoveStatus Status,
    string? Folder,
    BridgeResult? ResolveProject = null);

/// <summary>The outcome of moving many shootings' folders: how many moved, and the refusals
/// counted by reason.</summary>
public sealed record ShootingFolderBatchResult(
    int Moved,
    IReadOnlyDictionary<ShootingFolderMoveStatus, int> Refused)
{
    /// <summary>Nothing moved and nothing refused: there is nothing to tell.</summary>
    public bool IsSilent => Moved == 0 && Refused.Count == 0;
}

/// <summary>Progress of moving assets to a shooting: files done of the total, and the current one.</summary>
public sealed record AssetMoveProgress(int Done, int Total, string CurrentName);

/// <summary>Where moved assets went: the shooting, and how many moved with their files or only
/// in the catalog.</summary>
public sealed record AssetMoveDestination(Guid ShootingId, string Title, int Moved, int CatalogOnly);

/// <summary>The outcome of moving assets to a shooting, per destination, with the reasons for
/// the assets left where they were.</summary>
public sealed record AssetMoveResult(
    IReadOnlyList<AssetMoveDestination> Destinations,
    IReadOnlyList<string> Skipped)
{
    public int Moved => Destinations.Sum(destination => destination.Moved);

    public int CatalogOnly => Destinations.Sum(destination => destination.CatalogOnly);
}

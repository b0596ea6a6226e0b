namespace ZalviRel.Core.Ingest.Folders;

/// <summary>
/// Result of moving a shooting's folder; anything but Moved or Unchanged is a refusal.
/// </summary>
public enum ShootingFolderMoveStatus
{
    Unchanged,
    Moved,
    ShootingInEditing,

    /// <summary>
    /// A working copy holds a user edit not yet offloaded. Relocating that
    /// file would erase the offload's proof of it and strand an override
    /// marker the next offload's verified names sweep would drop unread —
    /// refused at the rename seam, relocations included.
    /// </summary>
    WorkingCopiesStaged,

    /// <summary>
    /// Some assets are archived and cannot move with the folder.
    /// </summary>
    AssetsArchived,
    /// <summary>
    /// Other hosts hold files from this shooting.
    /// </summary>
    OtherHostsHoldFiles,
    /// <summary>
    /// The destination folder already exists.
    /// </summary>
    TargetExists,
    /// <summary>
    /// The assets lie in more than one folder.
    /// </summary>
    MixedFolders,

    /// <summary>
    /// A Lightroom catalog holding the shooting is open.
    /// </summary>
    LightroomCatalogOpen,
    /// <summary>
    /// An unexpected error during the move.
    /// </summary>
    Failed
}

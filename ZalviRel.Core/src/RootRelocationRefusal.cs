// A Designation root is a verbatim prefix of every path a row records
// beneath it, so a move is one rewrite per table:
//   - the working root: Assets.WorkingPath
//   - the library root: Assets.ArchivePath, Shootings.Folder, plus the
//     erasable CopyBytes.Root of the Library copy kind — the files stay
//     where they were; the path *beneath* the designation's library root is
//     what changes
//
// Both moves settle through the catalog transfer's renames: match warnings
// refuse as unreported missing evidence, and rows the move rewrote are
// sealed ineligible for the rename scope's restorative rollback.
public enum RootRelocationRefusal
{
    /// <summary>
    /// No refusal; the relocation may proceed.
    /// </summary>
    None,
    /// <summary>
    /// The target equals the current root.
    /// </summary>
    SameRoot,
    /// <summary>
    /// The target lies inside the other root, or the other root inside it.
    /// </summary>
    NestedRoots,
    /// <summary>
    /// The target is missing or not writable.
    /// </summary>
    TargetNotUsable,

    /// <summary>Corroborated editing facts (lock or Lightroom catalog
    /// keepalive) still reach the rows the move would rewrite.</summary>
    ShootingInEditing,
    /// <summary>
    /// A working copy holds an edit not yet offloaded.
    /// </summary>
    WorkingCopiesStaged,
    /// <summary>
    /// The target volume cannot hold the moved files.
    /// </summary>
    NotEnoughSpace,

    /// <summary>
    /// A Lightroom catalog holding the rows the move would rewrite is open.
    /// </summary>
    LightroomCatalogOpen
}

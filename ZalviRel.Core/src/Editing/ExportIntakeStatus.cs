using ZalviRel.Core.Storage;

namespace ZalviRel.Core.Editing;

/// <summary>
/// Export intake: files dragged onto a shooting are linked to the RAW asset
/// they develop, so delivery can land the export on the asset's gallery rung
/// instead of leaving it orphan.
/// </summary>
public enum ExportIntakeStatus
{
    /// <summary>The file now hangs on the asset's master.</summary>
    Linked,

    /// <summary>Re-dropped identical bytes: nothing moved.</summary>
    Unchanged,

    /// <summary>No RAW asset carries this ImportId in the shooting.</summary>
    AssetNotFound,

    /// <summary>
    /// The target shooting does not exist.
    /// </summary>
    ShootingNotFound,

    /// <summary>Photo masters only — video finishes linked by the retime routing.</summary>
    AssetIsVideo,

    /// <summary>Another file in the same batch claims the same ImportId —
    /// a conflict, never a guess.</summary>
    AssetAmbiguous,

    /// <summary>The bytes are not a usable image (probe or decode judge).</summary>
    UnsupportedFormat,

    /// <summary>The RAW's original (working copy or library copy) is not on
    /// this disk right now — relink paths first.</summary>
    OriginalMissing
}

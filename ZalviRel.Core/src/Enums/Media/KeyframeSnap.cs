namespace ZalviRel.Core.Enums.Media;

// Where a cut should land relative to the keyframe grid.
public enum KeyframeSnap
{
    /// <summary>
    /// Snap to the keyframe at or before the cut.
    /// </summary>
    Floor,
    /// <summary>
    /// Snap to the keyframe at or after the cut.
    /// </summary>
    Ceil,
    Nearest
}

namespace ZalviRel.Core.Enums.Renders;

/// <summary>
/// Lifecycle of a render order.
/// </summary>
public enum RenderOrderStatus
{
    /// <summary>Recorded, waiting for the rendering host to claim it.</summary>
    Waiting,
    /// <summary>
    /// A host has claimed the order and is rendering.
    /// </summary>
    Rendering,

    /// <summary>Files produced, media manager uploading them.</summary>
    Uploading,
    Completed,
    Failed,
    Cancelled
}

using ZalviRel.Core.Enums.Renders;

namespace ZalviRel.Core.Models.Renders;

/// <summary>
/// A standing offer to render one of a shooting's timelines.
///
/// Credential-less by construction, exactly like the executor's own view of
/// <c>render_requests</c>: every name an order carries was copied across at capture time and is
/// re-read afterwards, so neither endpoint's schema shape crosses the
/// boundary — the same seam the render-evidence exchange already uses.
/// </summary>
public class RenderOrder
{
    /// <summary>Assigned at capture on the capturing host. The executor's idempotency key, and
    /// the Hub's — one identity end to end, never an id each side mints for itself.</summary>
    public Guid Id { get; set; }

    /// <summary>
    /// A bare id with no navigation, so the order keeps its copied title even if the shooting is
    /// later removed.
    /// </summary>
    public Guid ShootingId { get; set; }

    /// <summary>Copied at capture, re-read at every refresh like the Client's manifest name.</summary>
    public required string ShootingTitle { get; set; }

    /// <summary>The host that offered the work; this is where the finished file comes from.</summary>
    public Guid TargetHostId { get; set; }

    /// <summary>
    /// Required names, copied at capture so the order can be shown without joining the host tables.
    /// </summary>
    public required string TargetHostName { get; set; }

    /// <summary>The host whose button produced the order — no dispatch, so this is only context
    /// for the console ("someone asked for this at 14:03") and never a routing key.</summary>
    public Guid RequestedByHostId { get; set; }

    /// <summary>
    /// Context for display only, taken with RequestedByHostId.
    /// </summary>
    public required string RequestedByName { get; set; }

    /// <summary>
    /// When the order was captured; it stays fixed while Status moves on.
    /// </summary>
    public DateTime RequestedAt { get; set; }

    /// <summary>What the button carried at capture: the on-screen Cut page's timeline and preset
    /// names (a preset snapshot travels with the order).</summary>
    public required string TimelineName { get; set; }

    /// <summary>
    /// Snapshot of the preset name at capture; a later rename does not change it.
    /// </summary>
    public required string PresetName { get; set; }

    /// <summary>
    /// Optional range limits; when both are null the whole timeline is rendered.
    /// </summary>
    public int? MarkIn { get; set; }

    public int? MarkOut { get; set; }

    /// <summary>
    /// Moves through RenderOrderStatus; Queued, Running and Failed are the open ones, as
    /// RenderOrderDefaults.IsOpen says.
    /// </summary>
    public RenderOrderStatus Status { get; set; }

    /// <summary>
    /// Progress in percent, carried in from RenderOrderProgress.
    /// </summary>
    public int Percent { get; set; }

    /// <summary>The single rendered file this order produced — null until one exists.</summary>
    public string? OutputFileName { get; set; }

    /// <summary>Stable code, display copy mapped per context; null unless failed.</summary>
    public string? ErrorCode { get; set; }

    /// <summary>
    /// Free text to go with ErrorCode; like the code, null unless the order failed.
    /// </summary>
    public string? ErrorDetail { get; set; }

    /// <summary>When the order stopped being open — feeds both the completion announcement and
    /// the eleven-day sweep, so neither needs a second clock.</summary>
    public DateTime? FinishedAt { get; set; }

    /// <summary>Stamped the instant Aurora speaks the order's <i>own</i> completion — a status
    /// discovery never surprises its own console with. Null until then, and
    /// the read this table is designed around: an announcement is "now", everything before it
    /// is state, so there is no watermark to hold or lose.</summary>
    public DateTime? NotifiedAt { get; set; }
}

namespace ZalviRel.Core.Enums.Renders;

/// <summary>
/// Where a render order is in its life. The first three values are the same ones the executor
/// already persists to <c>render_requests.status</c>, so reaching back across the contract for
/// the authoritative value — to catch up after an outage or clear the widget after a reboot —
/// reads straight into this enum with no translation layer.
/// </summary>
/// <remarks>
/// Stays on this string wire — unlike <see cref="DirectoryRootKind"/> and
/// <see cref="AssetChangeKind"/>, whose values are bare lowercase words, this is a persisted
/// database column (<c>render_requests.status</c>) the executor writes as a string, so a numeric
/// encoding would need a column migration and buy nothing back — there is no parse-cost or
/// rename-drift argument for it, and the executor, the previous renderer and a persisted column
/// all depend on the strings as they already stand.
/// </remarks>
public enum RenderOrderStatus
{
    /// <summary>Persisted by the executor only.</summary>
    Queued,
    /// <summary>Persisted by the executor only.</summary>
    Running,
    /// <summary>Persisted by the executor only — a failed order is the one that carries an <see cref="Models.Renders.RenderOrder.ErrorCode"/>.</summary>
    Failed,
    /// <summary>Hub-side only: the order is on the console but has not yet reached a terminal state.</summary>
    Pending,
    /// <summary>Finished rendering; the console is pulling <see cref="Models.Renders.RenderOrder.OutputFileName"/> across.</summary>
    Downloading,
    /// <summary>Terminal: the rendered file was downloaded. Lingers only briefly before clearing.</summary>
    Done,
    /// <summary>Terminal: the download itself failed, with nothing rendered to fall back on.</summary>
    DownloadFailed,
    /// <summary>Hub-side only: the 24-hour window closed with the order still unfinished — staging swept its file.</summary>
    Expired,
    /// <summary>Recorded, waiting for the rendering host to claim it.</summary>
    Waiting,
    /// <summary>
    /// A host has claimed the order and is rendering.
    /// </summary>
    Rendering,

    /// <summary>Files produced, media manager uploading them.</summary>
    Uploading,
    Completed,
    Cancelled,
}

using ZalviRel.Core.Enums.Renders;

namespace ZalviRel.Core.Renders;

/// <summary>Whether applying an update to a render order changed anything.</summary>
public sealed record RenderOrderChange(bool Changed);

/// <summary>
/// The numbers and codes the render-order code shares; the failure codes are plain strings so both
/// ends compare the same text.
/// </summary>
public static class RenderOrderDefaults
{
    /// <summary>The most recent orders kept per shooting; older ones stop refreshing and drop off.</summary>
    public const int RecentPerShooting = 5;

    // Failure codes — tiny vocabulary both ends switch on, deliberately not an enum type per code.

    public const string ResolveNotStarted = "render.resolve_not_started";
    /// <summary>
    /// Each code below goes in RenderOrder.ErrorCode; changing a string's text stops old stored
    /// rows matching the new constant.
    /// </summary>
    public const string OriginalsMissing = "render.originals_missing";
    public const string ProjectUnavailable = "render.project_unavailable";
    public const string TimelineMissing = "render.timeline_missing";
    public const string PresetMissing = "render.preset_missing";
    public const string RenderFailed = "render.failed";
    public const string UploadIncomplete = "render.upload_incomplete";

    /// <summary>True for the three statuses the executor persists.</summary>
    public static bool IsOpen(RenderOrderStatus status) =>
        status is RenderOrderStatus.Queued or RenderOrderStatus.Running or RenderOrderStatus.Failed;
}

/// <summary>One progress report for a render order.</summary>
public sealed record RenderOrderProgress(
    RenderOrderStatus Status,
    int Percent,
    string? OutputFileName = null,
    string? ErrorCode = null,
    string? ErrorDetail = null);

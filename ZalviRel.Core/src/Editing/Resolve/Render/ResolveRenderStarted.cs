namespace ZalviRel.Core.Editing.Resolve.Render;

/// <summary>Outcome of starting a render in Resolve.</summary>
public sealed record ResolveRenderStarted(
    BridgeStatus Status,
    string? Message,
    string? Reason,
    string JobId,
    string OutputFileName,
    ResolveTimeline? Marks = null);

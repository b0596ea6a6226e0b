namespace ZalviRel.Core.Editing.Resolve.Render;

/// <summary>Current render status from Resolve.</summary>
public sealed record ResolveRenderProgress(
    BridgeStatus Status,
    string? Message,
    ResolveRenderState State,
    int Percent,
    string? Error);

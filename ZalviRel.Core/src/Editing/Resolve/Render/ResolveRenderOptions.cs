namespace ZalviRel.Core.Editing.Resolve.Render;

/// <summary>Project, timeline and preset choices reported by Resolve.</summary>
public sealed record ResolveRenderOptions(
    BridgeStatus Status,
    string? Message,
    bool ProjectOpen,
    string? CurrentTimeline,
    IReadOnlyList<ResolveTimeline> Timelines,
    IReadOnlyList<string> Presets);

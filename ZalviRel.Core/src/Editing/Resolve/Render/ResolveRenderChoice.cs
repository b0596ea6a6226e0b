namespace ZalviRel.Core.Editing.Resolve.Render;

/// <summary>The exact render the editor picked: the timeline, the Deliver preset (by its
/// CURRENT Resolve name), the in/out marks, and the device host that
/// should run it. Timeline is named, never assumed current — Resolve's GetCurrentTimeline
/// is singular state the app cannot trust (and the earlier wrong-timeline-render lesson).
/// Marks are frame numbers on the timeline's own start_frame base; both or neither.</summary>
public sealed record ResolveRenderChoice(
    string TimelineName,
    string PresetName,
    int? MarkIn,
    int? MarkOut,
    Guid TargetHostId,
    string TargetHostName);

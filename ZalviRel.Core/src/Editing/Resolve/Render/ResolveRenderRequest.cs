namespace ZalviRel.Core.Editing.Resolve.Render;

/// <summary>Inputs needed to start a Resolve render.</summary>
public sealed record ResolveRenderRequest(
    string? ProjectName,
    string? TimelineName,
    string PresetName,
    int? MarkIn,
    int? MarkOut,
    string TargetDir,
    string FileName);

namespace ZalviRel.Core.Editing.Resolve.Render;

/// <summary>Timeline name with its current mark range.</summary>
public sealed record ResolveTimeline(string Name, int? MarkIn, int? MarkOut)
{
    /// <summary>
    /// True only when both marks are set; either alone is no range.
    /// </summary>
    public bool HasRange => MarkIn is not null && MarkOut is not null;
}

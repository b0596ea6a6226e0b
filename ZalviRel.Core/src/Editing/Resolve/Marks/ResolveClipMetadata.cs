namespace ZalviRel.Core.Editing.Resolve.Marks;

/// <summary>
/// One clip's marks as the indexer has resolved them, plus the path the indexer
/// believes the media lives at. The productionised twin of the reference
/// resolve_autotag.py's "AUTOTAG|" lines, with the joins and the priority order
/// already done: <see cref="Rating"/> arrives as ResolveRating computes it,
/// canonical and already de-flagged when the clip is a reject, so a rejected clip
/// comes through bare.
/// </summary>
public sealed record ResolveClipMetadata(
    string FilePath,
    string? Rating,
    string? Tag,
    string? Keywords,
    string? ClipColor);

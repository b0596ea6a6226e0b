namespace ZalviRel.Core.Editing.Lightroom.Results;

/// <summary>Does not throw — consume-first.</summary>
public sealed record LightroomOpenResult(
    LightroomOpenStatus Status,
    int Photos,
    int Missing,
    string? Error = null,
    string? OpenCatalog = null,
    string? LockedBy = null,
    DateTime? BackedUpAt = null,
    DateTime? LocalChangedAt = null);

namespace ZalviRel.Core.Editing.Lightroom.Results;

/// <summary>Does not throw — consume-first.</summary>
public sealed record LightroomReleaseResult(
    LightroomReleaseStatus Status,
    int SmartPreviews,
    int WithoutPreview,
    int FilesDeleted,
    long BytesFreed,
    string? Error = null);

/*
 * Result of opening a Capture One session: status, moved-file count and session path.
 */
namespace ZalviRel.Core.Editing;

public sealed record CaptureOneOpenResult(
    CaptureOneOpenStatus Status,
    int MovedFiles,
    string SessionPath);

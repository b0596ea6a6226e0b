/*
 * Progress of a working-file move: processed count, total, current file name.
 */
namespace ZalviRel.Core.Editing;

public sealed record WorkingMoveProgress(
    int ProcessedFiles,
    int TotalFiles,
    string CurrentFileName);

/*
 * Carries an AI keyword run's status, its written and unchanged counts, and optional error text.
 */
namespace ZalviRel.Core.Editing.Lightroom.Results;

public sealed record LightroomAiKeywordsResult(
    LightroomAiKeywordsStatus Status,
    int Written,
    int Unchanged,
    string? Error = null
);


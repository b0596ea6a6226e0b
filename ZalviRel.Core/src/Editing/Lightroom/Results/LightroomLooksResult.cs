/*
 * Carries a looks status plus an optional open-catalog string, which defaults to null.
 */
namespace ZalviRel.Core.Editing.Lightroom.Results;

public sealed record LightroomLooksResult(
    LightroomLooksStatus Status,
    string? OpenCatalog = null
);


/*
 * Outcome of taking in an export, with optional asset and stored path.
 */
using System;

namespace ZalviRel.Core.Editing;

public sealed record ExportIntakeResult(
    ExportIntakeStatus Status,
    Guid? AssetId,
    string EditedContentHash,
    string? StoredPath = null);

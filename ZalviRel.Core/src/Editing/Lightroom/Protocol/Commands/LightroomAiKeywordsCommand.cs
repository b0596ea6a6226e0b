/*
 * Immutable record holding a shooting id, catalog path, Parent string and the list of keyword
 * photos.
 */
using System.Collections.Generic;

namespace ZalviRel.Core.Editing.Lightroom.Protocol.Commands;

public sealed record LightroomAiKeywordsCommand(
    System.Guid ShootingId,
    string CatalogPath,
    string Parent,
    IReadOnlyList<LightroomAiKeywordPhoto> Photos);

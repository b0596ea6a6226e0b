/*
 * Immutable progress report for a collection's renditions, with an optional error message.
 */
using System;

namespace ZalviRel.Core.Media;

public sealed record RenditionProgress(Guid CollectionId, int Completed, int Total, string? Error);

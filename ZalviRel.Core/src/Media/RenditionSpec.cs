/*
 * Immutable pairing of a rendition size and format for requested outputs.
 */
using ZalviRel.Core.Enums.Media;

namespace ZalviRel.Core.Media;

public sealed record RenditionSpec(RenditionSize Size, RenditionFormat Format);

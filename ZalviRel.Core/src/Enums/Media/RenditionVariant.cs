/*
 * Whether a rendition is plain or watermarked. Plain is the default.
 */
namespace ZalviRel.Core.Enums.Media;

public enum RenditionVariant
{
    Plain,
    Watermarked
}

/*
 * Media kinds an asset can be. Photo is 0, the default.
 */
namespace ZalviRel.Core.Enums.Assets;

public enum AssetMediaType
{
    Photo,
    Video,
    Audio
}

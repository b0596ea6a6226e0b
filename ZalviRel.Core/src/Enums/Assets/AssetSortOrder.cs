/*
 * Keys by which an asset list can be ordered: file name, date taken, rating or sharpness.
 */
namespace ZalviRel.Core.Enums.Assets;

public enum AssetSortOrder
{
    FileName,
    DateTaken,
    Rating,
    Sharpness
}

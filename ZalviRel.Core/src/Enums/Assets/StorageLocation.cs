/*
 * Storage locations an asset can be in. Home is 0, the default.
 */
namespace ZalviRel.Core.Enums.Assets;

public enum StorageLocation
{
    Home,
    Working,
    Archive
}

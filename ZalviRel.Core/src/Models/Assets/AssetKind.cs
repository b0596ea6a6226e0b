namespace ZalviRel.Core.Models.Assets;

/// <summary>
/// The one place an asset's kind is read.
/// </summary>
public static class AssetKind
{
    /// <summary>The kind an asset is.</summary>
    public static Enums.Assets.AssetMediaType Of(Asset asset)
    {
        ArgumentNullException.ThrowIfNull(asset);

        // Video and Audio are checked first; any other Asset, the base class included, counts as
        // Photo.
        return asset is Video
            ? Enums.Assets.AssetMediaType.Video
            : asset is Audio
            ? Enums.Assets.AssetMediaType.Audio
            : Enums.Assets.AssetMediaType.Photo;
    }
}

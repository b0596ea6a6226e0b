using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Assets;

namespace ZalviRel.UI.Localization;

/// <summary>The icon that stands for an asset's kind of media where no picture of it is shown.</summary>
public static class MediaTypeIcon
{
    public static string For(Asset asset) => For(AssetKind.Of(asset));

    public static string For(AssetMediaType mediaType) => mediaType switch
    {
        AssetMediaType.Video => "video",
        AssetMediaType.Audio => "music",
        _ => "image",
    };
}

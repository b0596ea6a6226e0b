using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Assets;

namespace ZalviRel.UI.Localization;

/// <summary>The icon that stands for an asset's kind of media where no picture of it is shown.</summary>
public static class MediaTypeIcon
{
    public static string For(Asset asset) => AssetKind.Of(asset) switch
    {
        AssetMediaType.Video => "video",
        AssetMediaType.Audio => "music",
        _ => "image",
    };
}

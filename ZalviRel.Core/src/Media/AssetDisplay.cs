using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Models.Assets;

namespace ZalviRel.Core.Media;

/// <summary>
/// Which hash is shown for an asset and fetched from the blob cache for display.
/// </summary>
public static class AssetDisplay
{
    /// <summary>
    /// The hash to display: the developed file's where one exists, otherwise the
    /// original's.
    /// </summary>
    public static string Hash(Asset asset) => DevelopedHash(asset) ?? asset.ContentHash;

    /// <summary>
    /// The edited file's hash where one exists, else the look rendition's.
    /// </summary>
    /// <param name="asset">The photograph.</param>
    /// <returns>The developed file's hash, or <see langword="null"/> for undeveloped assets.</returns>
    public static string? DevelopedHash(Asset asset)
    {
        ArgumentNullException.ThrowIfNull(asset);

        // An edited file wins over the look rendition when both exist.
        return asset.EditedContentHash ?? asset.LookContentHash;
    }

    /// <summary>
    /// True for a RAW photograph created on or after <see cref="LooksSince"/> that has
    /// no developed file yet.
    /// </summary>
    /// <param name="asset">The photograph.</param>
    /// <returns>True where the photograph still awaits its look.</returns>
    public static bool AwaitsLook(Asset asset) =>
        AssetKind.Of(asset) == ZalviRel.Core.Enums.Assets.AssetMediaType.Photo
        && DevelopedHash(asset) is null
        && MediaFileTypes.IsRawPhoto(asset.FileExtension)
        && asset.Created >= LooksSince;

    /// <summary>
    /// When the look-before-raw rule began.
    /// </summary>
    public static readonly DateTime LooksSince = new(2026, 9, 28, 0, 0, 0, DateTimeKind.Utc);
}

using ZalviRel.Core.Enums.Media;

namespace ZalviRel.Core.Media;

/// <summary>
/// The portfolio rendition vocabulary — which files exist per photograph and
/// where they land.
/// </summary>
public static class RenditionDefaults
{
    /// <summary>
    /// The host's rendition root, under the data directory.
    /// </summary>
    public static string CacheRoot { get; } = Path.Combine(Configuration.AppDirectories.DataDirectory, "portfolio");

    /// <summary>
    /// Every grid and detail size comes as AVIF and JPEG; the full tier comes only as JPEG.
    /// </summary>
    public static IReadOnlyList<RenditionSpec> All { get; } =
    [
        new(RenditionSize.Grid480, RenditionFormat.Avif),
        new(RenditionSize.Grid480, RenditionFormat.Jpeg),
        new(RenditionSize.Grid960, RenditionFormat.Avif),
        new(RenditionSize.Grid960, RenditionFormat.Jpeg),
        new(RenditionSize.Grid1440, RenditionFormat.Avif),
        new(RenditionSize.Grid1440, RenditionFormat.Jpeg),
        new(RenditionSize.Detail2560, RenditionFormat.Avif),
        new(RenditionSize.Detail2560, RenditionFormat.Jpeg),
        new(RenditionSize.Full, RenditionFormat.Jpeg),
    ];

    /// <summary>The wanted long edge for a size tier, or 0 for the full-resolution tier.</summary>
    public static int LongEdge(RenditionSize size) => size switch
    {
        RenditionSize.Grid480 => 480,
        RenditionSize.Grid960 => 960,
        RenditionSize.Grid1440 => 1440,
        RenditionSize.Detail2560 => 2560,
        RenditionSize.Full => 0,
        _ => throw new ArgumentOutOfRangeException(nameof(size)),
    };
}

namespace ZalviRel.Core.Enums.Media;

public enum RenditionSize
{
    /// <summary>Shortest edge 480 px: portfolio grids.</summary>
    Grid480,

    /// <summary>Shortest edge 960 px: light-box display.</summary>
    Grid960,

    /// <summary>Shortest edge 1440 px (portfolio only): Retina grids; these
    /// are what PNG collection downloads deliver.</summary>
    Grid1440,

    /// <summary>Shortest edge 2560 px: detail and zoom.</summary>
    Detail2560,

    /// <summary>The bridge-resized copy at the upload size, built when
    /// capability limits are in play.</summary>
    Full
}

using System.Globalization;

namespace ZalviRel.Core.Theming;

/// <summary>
/// Display choices for the shared media gallery.
/// </summary>
public static class GalleryDefaults
{
    /// <summary>Stored setting key for the shared preferred gallery size step.</summary>
    public const string TileSizeSettingKey = "GalleryTileSize";

    /// <summary>Starting size until an operator's shared gallery preference exists.</summary>
    public const int DefaultTileStep = 3;

    /// <summary>
    /// Step n maps to StepWidths[n - 1], so steps run from 1 to the array length; adding a width
    /// raises MaxTileStep with it. For example, the default step 3 gives "11rem", and a stored "9"
    /// falls back to step 3.
    /// </summary>
    private static readonly double[] StepWidths = [7, 9, 11, 14, 18, 24];

    /// <summary>The largest size step, one per available tile width.</summary>
    public static readonly int MaxTileStep = StepWidths.Length;

    /// <summary>Reads a stored step, falling back to the default when it is missing or outside the available range.</summary>
    public static int ParseTileStep(string? stored) =>
        int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out var step)
        && step >= 1 && step <= MaxTileStep
            ? step
            : DefaultTileStep;

    /// <summary>The minimum tile width for a step in rem, with the step clamped to the available range.</summary>
    public static string TileWidth(int step) =>
        $"{StepWidths[Math.Clamp(step, 1, MaxTileStep) - 1].ToString("0.##", CultureInfo.InvariantCulture)}rem";
}

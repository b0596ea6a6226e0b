using ImageMagick;

namespace ZalviRel.Analysis.Algorithms;

/// <summary>
/// A measure of in-focus detail: the highest Laplacian variance among the image's tiles.
/// </summary>
/// <remarks>
/// Whole-image variance penalises environmental softness such as fog or haze more than it detects
/// subject blur, because soft backgrounds drag it down; scoring the best tile rewards the region
/// where focus actually lives. An image under three pixels on a side, or whose pixels cannot be
/// read, yields <see langword="null"/> so its previous reading is kept.
/// </remarks>
internal static class SharpnessScore
{
    // A 4×4 grid: coarse enough that a tile is never a single texture, fine enough to see one
    // animal's head in an otherwise soft frame.
    private const int TileGrid = 4;

    internal static double? TryCompute(string imagePath)
    {
        // As with DifferenceHash, an unreadable file throws here rather than yielding null.
        using var image = new MagickImage(imagePath);
        image.Grayscale();

        int width = (int)image.Width, height = (int)image.Height;
        // The Laplacian needs one neighbour on every side, so a side of three is the smallest that
        // has an interior pixel.
        if (width < 3 || height < 3)
            return null;

        using var pixels = image.GetPixels();
        var bytes = pixels.ToByteArray(PixelMapping.RGB);
        if (bytes is null || bytes.Length < width * height * 3)
            return null;

        // Laplacian = neighbours − centre*4 over the interior, accumulated per tile in one pass:
        // variance = E[x²] − E[x]², kept as running sums and counts.
        var sum = new double[TileGrid * TileGrid];
        var sumSquared = new double[TileGrid * TileGrid];
        var count = new int[TileGrid * TileGrid];
        for (var y = 1; y < height - 1; y++)
        {
            // The tile is scaled from the full height, not the interior. With a height of 100,
            // y=25 falls in tile row 1.
            var tileRow = y * TileGrid / height;
            for (var x = 1; x < width - 1; x++)
            {
                // Grayscale makes the channels equal, so reading the first byte of each triple is
                // enough.
                var center = bytes[(y * width + x) * 3];
                var laplacian =
                      bytes[((y - 1) * width + x) * 3] + bytes[((y + 1) * width + x) * 3]
                    + bytes[(y * width + (x - 1)) * 3] + bytes[(y * width + (x + 1)) * 3]
                    - 4 * center;
                var tile = tileRow * TileGrid + x * TileGrid / width;
                sum[tile] += laplacian;
                sumSquared[tile] += (double)laplacian * laplacian;
                count[tile]++;
            }
        }

        double? meanFocus = null;
        for (var t = 0; t < count.Length; t++)
        {
            // Small images can leave tiles with no interior pixels; those tiles are skipped rather
            // than divided by zero.
            if (count[t] == 0)
                continue;
            var mean = sum[t] / count[t];
            var variance = sumSquared[t] / count[t] - mean * mean;
            if (meanFocus is null || variance > meanFocus)
                meanFocus = variance;
        }

        // The E[x²]−E[x]² form can dip slightly below zero through rounding, so the result is
        // clamped at zero.
        return meanFocus is { } focus ? Math.Max(0, focus) : null;
    }
}

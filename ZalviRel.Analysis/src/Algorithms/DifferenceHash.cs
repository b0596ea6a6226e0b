using System.Globalization;
using System.Numerics;
using ImageMagick;

namespace ZalviRel.Analysis.Algorithms;

/// <summary>
/// A 64-bit difference hash of a picture's shape, for finding the same picture again however big it is.
/// </summary>
/// <remarks>
/// <para>
/// An exact byte hash only ever matches an identical copy. Move the same JPEG to a backup drive and
/// re-encode it and it comes back as a different value—while still being the same photograph, which
/// is the point of the whole feature.
/// </para>
/// <para>
/// The hash throws the picture's size and detail away on purpose. Each of 64 bits records only
/// whether one brightness sample is brighter than the next, so any two pictures with the same shape
/// agree on it, and similar shapes differ in a handful of positions. Neighbours that differ in few
/// bits are near-duplicates.
/// </para>
/// <para>
/// Known blind spots are documented rather than corrected: mirrored or inverted images, and a burst
/// whose framing shifts by one pixel across an edge.
/// </para>
/// </remarks>
internal static class DifferenceHash
{
    private const int SampleWidth = 9;
    private const int SampleHeight = 8;

    /// <summary>
    /// Hashes the picture at <paramref name="imagePath"/>, or <see langword="null"/> if its pixels cannot be read.
    /// </summary>
    internal static string? TryCompute(string imagePath)
    {
        // An unreadable file throws from the constructor rather than returning null, so callers
        // see the exception.
        using var image = new MagickImage(imagePath);
        image.Grayscale();

        // Ignore the aspect ratio so the result depends on shape, not size: a photograph and a
        // resized copy of itself hash the same.
        image.Resize(new MagickGeometry(SampleWidth, SampleHeight) { IgnoreAspectRatio = true });

        using var pixels = image.GetPixels();
        var bytes = pixels.ToByteArray(PixelMapping.RGB);
        if (bytes is null || bytes.Length < SampleWidth * SampleHeight * 3)
            return null;

        ulong hash = 0;
        var bit = 0;
        for (var row = 0; row < SampleHeight; row++)
        {
            // Eight comparisons, not SampleWidth, because column+1 must stay inside the nine-pixel
            // row.
            for (var column = 0; column < 8; column++)
            {
                // Grayscale leaves the three channels equal, so the red channel speaks for the pixel.
                var left = bytes[(row * SampleWidth + column) * 3];
                var right = bytes[(row * SampleWidth + column + 1) * 3];
                if (left > right)
                    hash |= 1UL << bit;
                bit++;
            }
        }

        // Sixteen zero-padded hex digits give a fixed-length string that Parse reads back exactly.
        return hash.ToString("x16", CultureInfo.InvariantCulture);
    }

    /// <summary>The number of bits that differ. Zero is the same shape; small is the same picture.</summary>
    internal static int Distance(string left, string right) => Distance(Parse(left), Parse(right));

    /// <summary>
    /// Two hashes compare only when both exist. A missing or unreadable one matches nothing rather
    /// than matching zero, so a picture that could not be hashed is never merged into a group.
    /// </summary>
    internal static int Distance(ulong? left, ulong? right) =>
        left is { } a && right is { } b ? BitOperations.PopCount(a ^ b) : int.MaxValue;

    /// <summary>
    /// HexNumber accepts no "0x" prefix, so only the form TryCompute writes will parse.
    /// </summary>
    internal static ulong? Parse(string? hash) =>
        ulong.TryParse(hash, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
}

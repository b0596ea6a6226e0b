using ZalviRel.Analysis.Models;
using ZalviRel.Core.Analysis;
using ImageMagick;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Analysis.Algorithms;

/// <summary>
/// Structural tagging: CLIP image encoder input + vocabulary cosine match. Pure
/// functions — the session, the logging and the copying sit in
/// <see cref="ClipSubjectTagger" />, which is an adapter over this.
/// </summary>
internal static class SubjectTagging
{
    private const int PixelChannels = 3;

    private const double CloseMarginRatio = 0.9;

    /// <summary>
    /// Reads <paramref name="imagePath" />, resamples to the model's fixed input with the
    /// aspect ratio ignored and normalises into the encoder's channel-major tensor.
    /// </summary>
    /// <remarks>
    /// The encoder's <c>pixel_values</c> is NCHW — every pixel's red plane, then green, then
    /// blue. ImageMagick decodes through <see cref="ColorSpace.sRGB" />. The pixels are
    /// resampled to the model's input size and normalised by the model's own mean and standard
    /// deviation in one pass.
    /// </remarks>
    internal static float[] Preprocess(string imagePath, ModelDescriptor model)
    {
        using var image = new MagickImage(imagePath);
        return Preprocess(image, model);
    }

    /// <summary>
    /// As <see cref="Preprocess(string, ModelDescriptor)" /> but against decoded pixel data.
    /// </summary>
    internal static float[] Preprocess(IMagickImage<byte> image, ModelDescriptor model)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(model);

        var width = model.InputWidth;
        var height = model.InputHeight;

        // Ignoring the aspect ratio guarantees exactly width × height pixels, which the plane
        // arithmetic below relies on.
        image.Resize(new MagickGeometry((uint)width, (uint)height) { IgnoreAspectRatio = true });
        // Set after resizing so the byte mapping reads sRGB values whatever colour space the
        // source used.
        image.ColorSpace = ColorSpace.sRGB;

        using var pixels = image.GetPixels();
        // sRGB, three bytes per pixel, row-major — ImageMagick's interleaved output.
        var interleaved = pixels.ToByteArray(PixelMapping.RGB)
            ?? throw new InvalidOperationException($"Could not read pixels of '{image.FileName}'.");

        var mean = model.Normalization.Mean;
        var deviation = model.Normalization.StandardDeviation;
        // Only the first three entries are read, so longer arrays are accepted and shorter ones
        // would index out of range.
        if (mean.Count < PixelChannels || deviation.Count < PixelChannels)
        {
            throw new InvalidOperationException(
                $"Model '{model.Key}' declares a normalization with fewer than three channels.");
        }

        var plane = height * width;
        var tensor = new float[PixelChannels * plane];
        // Normalisation applies (X_c − μ_c) / σ_c to the channel value in [0, 1].
        for (var pixel = 0; pixel < plane; pixel++)
        {
            for (var channel = 0; channel < PixelChannels; channel++)
            {
                // Bytes are scaled to [0, 1] before normalising; with a mean of 0.5 and deviation
                // of 0.25, a byte of 255 becomes 2.0.
                var scaled = interleaved[(pixel * PixelChannels) + channel] / 255f;
                // Writing at channel * plane + pixel turns interleaved RGB into separate planes;
                // for a 224×224 input, green starts at 50176.
                tensor[(channel * plane) + pixel] = (scaled - mean[channel]) / deviation[channel];
            }
        }
        return tensor;
    }

    /// <summary>
    /// The vocabulary terms clearing <paramref name="threshold" /> and lying within a close
    /// margin of the best similarity, ordered by similarity descending, capped at
    /// <paramref name="maximum" />.
    /// </summary>
    /// <remarks>
    /// The boundary is inclusive — a term at exactly <paramref name="threshold" /> is emitted.
    /// Equal similarities fall back to term order so the selection is deterministic;
    /// the cap removes the lowest similarities, never the vocabulary's order.
    /// </remarks>
    internal static IReadOnlyList<string> SelectTags(
        ReadOnlySpan<float> embedding,
        VocabularyEmbeddings vocabulary,
        double threshold,
        int maximum)
    {
        ArgumentNullException.ThrowIfNull(vocabulary);

        var similarities = new List<(string Term, double Similarity)>();
        for (var index = 0; index < vocabulary.Terms.Count; index++)
        {
            var similarity = CosineSimilarity(embedding, vocabulary.Row(index));
            if (similarity >= threshold)
            {
                similarities.Add((vocabulary.Terms[index], similarity));
            }
        }

        // Returning early keeps Max from throwing on an empty sequence.
        if (similarities.Count == 0) return [];

        // The floor is relative to the best hit, not to the threshold: with a best similarity of
        // 0.30 the floor is 0.27, so a term at 0.26 is dropped even if it cleared the threshold. A
        // negative best similarity would raise the floor above it and keep nothing but that best.
        var floor = similarities.Max(hit => hit.Similarity) * CloseMarginRatio;
        return similarities
            .Where(hit => hit.Similarity >= floor)
            .OrderByDescending(hit => hit.Similarity)
            .ThenBy(hit => hit.Term, StringComparer.Ordinal)
            .Take(maximum)
            .Select(hit => hit.Term)
            .ToList();
    }

    /// <inheritdoc cref="Embeddings.CosineSimilarity" />
    internal static double CosineSimilarity(ReadOnlySpan<float> left, ReadOnlySpan<float> right)
        => Embeddings.CosineSimilarity(left, right);
}

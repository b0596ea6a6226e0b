using ZalviRel.Core.Models.Assets;

namespace ZalviRel.Analysis.Onnx;

/// <summary>
/// Turns the raw outputs of a DETR-family head into labelled boxes in normalized image
/// coordinates.
/// </summary>
internal static class DetectionDecoder
{
    private const double MinimumConfidence = 0.5;
    private const int MaximumDetections = 50;

    /// <summary>
    /// Decodes one image's queries: the best class per query, kept if it is a known label and
    /// scores at least the minimum confidence; boxes are center-size and clamped to the image.
    /// </summary>
    internal static IReadOnlyList<AssetDetection> Decode(
        ReadOnlySpan<float> logits, ReadOnlySpan<float> boxes, IReadOnlyList<string> labels, int classCount)
    {
        ArgumentNullException.ThrowIfNull(labels);
        // A non-positive class count would divide by zero below, and with no labels every query
        // would be skipped anyway.
        if (classCount <= 0 || labels.Count == 0)
        {
            return Array.Empty<AssetDetection>();
        }

        // Queries are counted from both tensors and the smaller wins, so mismatched outputs never
        // index past either span. With 100x92 logits and 100x4 boxes, this gives 100 queries.
        var queryCount = Math.Min(logits.Length / classCount, boxes.Length / 4);
        var detections = new List<AssetDetection>();
        for (var query = 0; query < queryCount; query++)
        {
            var offset = query * classCount;
            // Ties keep the lower class index, because only a strictly greater logit replaces the
            // current best.
            var best = 0;
            for (var index = 1; index < classCount; index++)
            {
                if (logits[offset + index] > logits[offset + best])
                {
                    best = index;
                }
            }

            // A winning class at or beyond the label list is dropped rather than renamed, so a
            // head with more classes than labels loses those queries.
            if (best >= labels.Count)
            {
                continue;
            }

            // The sigmoid of the winning logit is its confidence. A logit of 0 gives 0.5 and is
            // kept, because the test below is strict.
            var confidence = Sigmoid(logits[offset + best]);
            if (confidence < MinimumConfidence)
            {
                continue;
            }

            var centerX = boxes[query * 4];
            var centerY = boxes[query * 4 + 1];
            var width = boxes[query * 4 + 2];
            var height = boxes[query * 4 + 3];
            // Each edge is clamped on its own. A box centred at 0.05 with width 0.2 runs from
            // -0.05 to 0.15 and becomes 0 to 0.15.
            var left = Math.Clamp(centerX - width / 2f, 0f, 1f);
            var top = Math.Clamp(centerY - height / 2f, 0f, 1f);
            var right = Math.Clamp(centerX + width / 2f, 0f, 1f);
            var bottom = Math.Clamp(centerY + height / 2f, 0f, 1f);
            // Boxes that clamping collapses to zero or negative area, such as ones lying wholly
            // outside the image, are dropped.
            if (right <= left || bottom <= top)
            {
                continue;
            }

            detections.Add(new AssetDetection
            {
                Label = labels[best],
                Confidence = confidence,
                X = left,
                Y = top,
                Width = right - left,
                Height = bottom - top,
            });
        }

        // Sorting before the cap keeps the 50 most confident detections, not the first 50 queries.
        return detections
            .OrderByDescending(detection => detection.Confidence)
            .Take(MaximumDetections)
            .ToList();
    }

    private static double Sigmoid(double logit) => 1d / (1d + Math.Exp(-logit));
}

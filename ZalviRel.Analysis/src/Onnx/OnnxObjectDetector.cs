using ZalviRel.Core.Analysis;
using ZalviRel.Core.Models.Assets;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace ZalviRel.Analysis.Onnx;

/// <summary>
/// Reads a DETR-family detection head: boxes and class scores come out of the forward pass
/// outright, with nothing left to decode by hand.
/// </summary>
/// <remarks>
/// <para>
/// No non-maximum suppression is applied: each query's box is kept with its own score.
/// </para>
/// </remarks>
internal sealed class OnnxObjectDetector : IDisposable
{
    /// <summary>
    /// These names are fixed, so a detector exported under other input or output names fails in Run
    /// or in the lookups below.
    /// </summary>
    private const string ImagesInput = "pixel_values";
    private const string LogitsOutput = "logits";
    private const string BoxesOutput = "pred_boxes";

    private readonly InferenceSession _session;

    private OnnxObjectDetector(InferenceSession session) => _session = session;

    /// <summary>Opens the model weights published under <paramref name="weightsPath" />.</summary>
    public static OnnxObjectDetector Load(string weightsPath) => new(OnnxSessions.Open(weightsPath));

    /// <summary>Detects objects in one 1x3xHxW image.</summary>
    /// <remarks>
    /// The caller writes the pixels straight into the buffer the tensor wraps; there is no
    /// second copy of the image on the way into the model.
    /// </remarks>
    public IReadOnlyList<AssetDetection> Detect(float[] input, ModelDescriptor model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var pixels = new DenseTensor<float>(input, [1, 3, model.InputHeight, model.InputWidth]);

        using var results = _session.Run([NamedOnnxValue.CreateFromTensor(ImagesInput, pixels)]);
        // Outputs are matched by name, not position, because Run without an output list returns
        // every output.
        var outputs = results.ToDictionary(result => result.Name, StringComparer.Ordinal);

        var logits = outputs[LogitsOutput].AsTensor<float>();
        var boxes = outputs[BoxesOutput].AsTensor<float>();
        // The class count is the last logits dimension; a scalar logits output gives 0, and Decode
        // then returns nothing.
        var classCount = logits.Dimensions.Length > 0 ? logits.Dimensions[logits.Dimensions.Length - 1] : 0;
        return DetectionDecoder.Decode(
            logits.ToArray(), boxes.ToArray(), model.Labels ?? Array.Empty<string>(), classCount);
    }

    /// <inheritdoc />
    public void Dispose() => _session.Dispose();
}

using ZalviRel.Core.Analysis;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace ZalviRel.Analysis.Onnx;

/// <summary>
/// Embeds an image with a model whose first input takes the pixels and whose first output is
/// the embedding.
/// </summary>
internal sealed class OnnxImageEncoder : IDisposable
{
    private readonly InferenceSession _session;
    private readonly string _inputName;
    private readonly string _outputName;

    private OnnxImageEncoder(InferenceSession session)
    {
        _session = session;
        // The pixel input and the embedding output are taken as the first entries of the session's
        // metadata, whatever their names.
        _inputName = session.InputMetadata.Keys.First();
        _outputName = session.OutputMetadata.Keys.First();
    }

    /// <summary>Opens the model weights published under <paramref name="weightsPath" />.</summary>
    public static OnnxImageEncoder Load(string weightsPath) => new(OnnxSessions.Open(weightsPath));

    /// <summary>Embeds one 1x3xHxW image.</summary>
    /// <remarks>
    /// The caller writes the pixels straight into the buffer the tensor wraps; there is no
    /// second copy of the image on the way into the model.
    /// </remarks>
    public float[] Encode(float[] input, ModelDescriptor model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // The input length must equal 3 * InputHeight * InputWidth for the declared shape, or the
        // tensor cannot be built.
        var pixels = new DenseTensor<float>(input, [1, 3, model.InputHeight, model.InputWidth]);

        // Only the embedding output is requested, so results[0] is that output.
        using var results = _session.Run([NamedOnnxValue.CreateFromTensor(_inputName, pixels)], [_outputName]);
        // The embedding is flattened in tensor order and copied out before the results are
        // disposed.
        return results[0].AsEnumerable<float>().ToArray();
    }

    /// <inheritdoc />
    public void Dispose() => _session.Dispose();
}

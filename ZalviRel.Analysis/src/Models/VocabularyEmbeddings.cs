using System.Buffers.Binary;

namespace ZalviRel.Analysis.Models;

/// <summary>
/// The ranking vectors a zero-shot subject model scores an image against.
/// </summary>
/// <remarks>
/// <para>
/// The encoder answers with one vector for the image; this file holds the other half of the
/// comparison. Those vectors are offline-only training output, and they ship beside the weights
/// as a single little-endian blob rather than a checkpoint format .NET would have to parse: the row
/// count, the width, then that many <c>float32</c> rows in order.
/// </para>
/// <para>
/// The file's ordering is the whole contract. Row <em>i</em> belongs to
/// <see cref="TagVocabulary.Terms"/> entry <em>i</em>, so the rows are only meaningful alongside
/// that build's vocabulary—which is why loading refuses a file whose count disagrees instead of
/// quietly misaligning every tag that follows.
/// </para>
/// </remarks>
internal sealed class VocabularyEmbeddings
{
    private readonly float[] _values;

    private VocabularyEmbeddings(IReadOnlyList<string> terms, int dimension, float[] values)
    {
        Terms = terms;
        Dimension = dimension;
        _values = values;
    }

    /// <summary>The labels, in the same order as the rows. This resolves what ranking reports.</summary>
    public IReadOnlyList<string> Terms { get; }

    /// <summary>How many values one vector holds—the width the model's projection produced.</summary>
    public int Dimension { get; }

    /// <summary>Row <paramref name="index"/>, without copying it out.</summary>
    public ReadOnlySpan<float> Row(int index) => _values.AsSpan(index * Dimension, Dimension);

    /// <summary>
    /// Reads the file the build ships, refusing one that does not fit.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// The header and the row count disagree with the file's length, or the count is not the
    /// vocabulary's. A missing file is a <see cref="FileNotFoundException"/> raised by the read.
    /// </exception>
    public static VocabularyEmbeddings Load(string path, IReadOnlyList<string> terms)
    {
        ArgumentNullException.ThrowIfNull(terms);

        var bytes = File.ReadAllBytes(path);
        // The header is two little-endian int32 values, count then width, so eight bytes is the
        // least a file can hold.
        if (bytes.Length < 8)
            throw new InvalidOperationException($"Vocabulary embeddings at '{path}' are too short to have a header.");

        var count = BinaryPrimitives.ReadInt32LittleEndian(bytes);
        var width = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4));
        if (count <= 0 || width <= 0)
            throw new InvalidOperationException($"Vocabulary embeddings at '{path}' declare {count} row(s) of {width} value(s).");
        if (count != terms.Count)
        {
            throw new InvalidOperationException(
                $"Vocabulary embeddings at '{path}' hold {count} row(s), but the vocabulary has {terms.Count} term(s). "
                + "The model and this build disagree about the vocabulary; publish a matching model version.");
        }

        // Width from the file, never from the build: a same-size vocabulary of a different
        // dimension is a different model, and accepting it would score against the wrong space.
        var expectedBytes = 8L + (long)count * width * sizeof(float);
        // Only a short file is refused. Trailing bytes past the expected length are ignored.
        if (bytes.Length < expectedBytes)
            throw new InvalidOperationException($"Vocabulary embeddings at '{path}' are {bytes.Length} bytes, but {expectedBytes} were expected.");

        // This multiplication is in int, unlike the length check above, so it relies on the file's
        // size having already bounded count*width.
        var values = new float[count * width];
        for (var i = 0; i < values.Length; i++)
            values[i] = BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(8 + i * sizeof(float)));

        return new VocabularyEmbeddings(terms, width, values);
    }
}

/*
 * Converts float vectors to and from little-endian byte arrays, four bytes per value, and measures
 * the cosine similarity of two vectors. Unpack reverses Pack for non-empty input. A blob that is
 * empty or whose length is not a multiple of four unpacks to an empty array, and CosineSimilarity
 * then returns 0 for it.
 */
using System.Buffers.Binary;

namespace ZalviRel.Core.Analysis;

/// <summary>Little-endian float32 embedding encoding and cosine similarity.</summary>
public static class Embeddings
{
    public static byte[] Pack(ReadOnlySpan<float> values)
    {
        // Each float takes four bytes, so 512 floats give a 2048-byte array.
        var bytes = new byte[values.Length * sizeof(float)];
        for (var index = 0; index < values.Length; index++)
        {
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(index * sizeof(float)), values[index]);
        }

        return bytes;
    }

    public static float[] Unpack(ReadOnlySpan<byte> packed)
    {
        // A 10-byte blob fails the modulo check and yields an empty array.
        if (packed.Length == 0 || packed.Length % sizeof(float) != 0)
        {
            return [];
        }

        var values = new float[packed.Length / sizeof(float)];
        for (var index = 0; index < values.Length; index++)
        {
            values[index] = BinaryPrimitives.ReadSingleLittleEndian(packed.Slice(index * sizeof(float)));
        }

        return values;
    }

    /// <returns>Cosine similarity; 0 when inputs are empty, of differing length, or zero magnitude.</returns>
    public static double CosineSimilarity(ReadOnlySpan<float> left, ReadOnlySpan<float> right)
    {
        if (left.Length != right.Length || left.Length == 0)
        {
            return 0;
        }

        double dot = 0, leftNorm = 0, rightNorm = 0;
        for (var index = 0; index < left.Length; index++)
        {
            // Accumulating in double reduces rounding error over long vectors.
            dot += (double)left[index] * right[index];
            leftNorm += (double)left[index] * left[index];
            rightNorm += (double)right[index] * right[index];
        }

        // The zero-norm guard avoids dividing by zero for all-zero vectors. Parallel vectors give
        // 1 and opposite vectors give -1.
        return leftNorm == 0 || rightNorm == 0 ? 0 : dot / (Math.Sqrt(leftNorm) * Math.Sqrt(rightNorm));
    }
}

// Stands in for Sdcb.LibRaw, which the NuGet registry does not serve; the work is handed on to Magick.NET.
using System.Runtime.InteropServices;

namespace Sdcb.LibRaw;

public enum ProcessedImageType
{
    JPEG = 1,
    Bitmap = 2,
}

/// <summary>
/// A decoded image in memory: either the bytes of an embedded JPEG, or an interleaved bitmap of
/// <see cref="Channels"/> samples of <see cref="Bits"/> bits per pixel, row by row.
/// </summary>
public sealed class ProcessedImage : IDisposable
{
    private byte[] data;

    internal ProcessedImage(ProcessedImageType imageType, int width, int height, int bits, int channels, byte[] data)
    {
        ImageType = imageType;
        Width = width;
        Height = height;
        Bits = bits;
        Channels = channels;
        this.data = data;
    }

    public ProcessedImageType ImageType { get; }
    public int Width { get; }
    public int Height { get; }
    public int Bits { get; }
    public int Channels { get; }
    public int DataSize => data.Length;

    public Span<T> AsSpan<T>() where T : unmanaged => MemoryMarshal.Cast<byte, T>(data.AsSpan());

    public void Dispose() => data = [];
}

/*
 * Pulls the largest embedded preview out of a TIFF-structured file without a RAW decoder. The
 * header gives the byte order and the first directory offset. Directories then walks every
 * reachable directory, following both next-directory links and SubIFD lists, and parses each one
 * into a tag-to-Field map. Largest keeps only directories whose compression and photometric values
 * are in the accepted sets and whose data is a single strip or tile, picks the greatest width
 * times length, and reads exactly those bytes. Any failure yields null.
 */
using System.Collections.Generic;

namespace ZalviRel.Media.Thumbnails;

/// <summary>Finds the largest usable JPEG page embedded in a TIFF-based RAW file.</summary>
internal static class EmbeddedPreviews
{
    private const int MaxPayloadBytes = 64 * 1024 * 1024;
    private static readonly HashSet<uint> ReadableCompression = [7, 52546];
    private static readonly HashSet<uint> ViewablePhotometric = [2, 6];
    /// <summary>
    /// One directory entry: element type, value count, the first value decoded from the entry's
    /// 4-byte value field, and those same 4 bytes as an offset, which is where the values live when
    /// they do not fit inline.
    /// </summary>
    private readonly record struct Field(ushort Type, uint Values, uint First, uint Address);

    private enum Tag : ushort
    {
        ImageWidth = 0x0100,
        ImageLength = 0x0101,
        Compression = 0x0103,
        PhotometricInterpretation = 0x0106,
        StripOffsets = 0x0111,
        StripByteCounts = 0x0117,
        SubIfds = 0x014A,
        TileOffsets = 0x0144,
        TileByteCounts = 0x0145,
    }

    public static byte[]? Largest(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var reader = new BinaryReader(stream);
            if (!TryReadHeader(reader, out var little, out var first))
                return null;
            (long width, uint offset, uint length) best = (0, 0, 0);
            // Only a strictly larger area replaces the best, so ties keep the earlier directory,
            // and one lacking either dimension scores 0 and never wins.
            foreach (var directory in Directories(reader, little, first))
            {
                if (!IsSelfContainedPreview(directory, out var offset, out var length))
                    continue;
                var area = (long)Value(directory, Tag.ImageWidth) * Value(directory, Tag.ImageLength);
                if (area > best.width)
                    best = (area, offset, length);
            }
            if (best.length == 0)
                return null;
            stream.Seek(best.offset, SeekOrigin.Begin);
            // The length fits in an int because IsSelfContainedPreview caps it at MaxPayloadBytes.
            return reader.ReadBytes((int)best.length);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A truncated file throws EndOfStreamException, an IOException, so it also ends here
            // as null.
            return null;
        }
    }

    private static bool TryReadHeader(BinaryReader reader, out bool little, out uint firstDirectory)
    {
        little = false;
        firstDirectory = 0;
        if (reader.BaseStream.Length < 8)
            return false;
        var byteOrder = reader.ReadUInt16();
        little = byteOrder == 0x4949;
        if (!little && byteOrder != 0x4D4D)
            return false;
        if (ReadUInt16(reader, little) != 42)
            return false;
        firstDirectory = ReadUInt32(reader, little);
        return firstDirectory != 0;
    }

    private static IEnumerable<Dictionary<ushort, Field>> Directories(BinaryReader reader, bool little, uint first)
    {
        var pending = new Queue<uint>();
        // seen makes a chain or SubIFD list that loops back on itself stop; each offset is parsed
        // once however many entries point at it.
        var seen = new HashSet<uint>();
        pending.Enqueue(first);
        while (pending.Count > 0)
        {
            var offset = pending.Dequeue();
            if (offset == 0 || offset + 2 > reader.BaseStream.Length || !seen.Add(offset))
                continue;
            reader.BaseStream.Seek(offset, SeekOrigin.Begin);
            var entries = ReadUInt16(reader, little);
            // The whole directory must fit: 2-byte count, 12 bytes per entry, 4-byte next link, so
            // 5 entries at offset 100 need the file to reach byte 166.
            if (offset + 2 + entries * 12L + 4 > reader.BaseStream.Length)
                continue;
            var directory = new Dictionary<ushort, Field>(entries);
            for (var index = 0; index < entries; index++)
            {
                var tag = ReadUInt16(reader, little);
                var type = ReadUInt16(reader, little);
                var values = ReadUInt32(reader, little);
                directory[tag] = ReadField(reader, little, type, values);
            }
            var next = ReadUInt32(reader, little);
            if (directory.TryGetValue((ushort)Tag.SubIfds, out var subIfds))
                foreach (var child in Offsets(reader, little, subIfds))
                    pending.Enqueue(child);
            // SubIFD children were queued before next, so they are visited ahead of the following
            // directory in the chain.
            yield return directory;
            pending.Enqueue(next);
        }
    }

    private static bool IsSelfContainedPreview(Dictionary<ushort, Field> directory, out uint offset, out uint length)
    {
        offset = length = 0;
        if (!ReadableCompression.Contains(Value(directory, Tag.Compression))
            || !ViewablePhotometric.Contains(Value(directory, Tag.PhotometricInterpretation)))
            return false;
        var offsetField = FieldOf(directory, Tag.StripOffsets) ?? FieldOf(directory, Tag.TileOffsets);
        var lengthField = FieldOf(directory, Tag.StripByteCounts) ?? FieldOf(directory, Tag.TileByteCounts);
        // Exactly one strip or tile keeps the preview one contiguous run; a missing field also
        // fails, since null is not equal to 1.
        if (offsetField?.Values != 1 || lengthField?.Values != 1)
            return false;
        offset = offsetField.Value.First;
        length = lengthField.Value.First;
        // A zero offset or length leaves nothing to read, and sizes above 64 MiB are rejected.
        return offset > 0 && length is > 0 and <= MaxPayloadBytes;
    }

    private static IEnumerable<uint> Offsets(BinaryReader reader, bool little, Field field)
    {
        // With one value the offset is already inline in First, so no seek is needed.
        if (field.Values <= 1)
        {
            yield return field.First;
            yield break;
        }
        var itemSize = field.Type == 3 ? 2 : 4;
        if (field.Address + (long)field.Values * itemSize > reader.BaseStream.Length)
            yield break;
        var pending = reader.BaseStream.Position;
        reader.BaseStream.Seek(field.Address, SeekOrigin.Begin);
        var values = new uint[field.Values];
        for (var index = 0; index < field.Values; index++)
            values[index] = field.Type == 3 ? ReadUInt16(reader, little) : ReadUInt32(reader, little);
        reader.BaseStream.Seek(pending, SeekOrigin.Begin);
        foreach (var value in values)
            yield return value;
    }

    private static Field? FieldOf(Dictionary<ushort, Field> directory, Tag tag) =>
        directory.TryGetValue((ushort)tag, out var field) ? field : null;

    private static uint Value(Dictionary<ushort, Field> directory, Tag tag) => FieldOf(directory, tag)?.First ?? 0;

    private static Field ReadField(BinaryReader reader, bool little, ushort type, uint values)
    {
        var raw = reader.ReadBytes(4);
        if (raw.Length < 4)
            return new(type, values, 0, 0);
        var address = (uint)(little
            ? raw[0] | raw[1] << 8 | raw[2] << 16 | raw[3] << 24
            : raw[0] << 24 | raw[1] << 16 | raw[2] << 8 | raw[3]);
        // For type 3 in a big-endian file the value is in the first two bytes: raw 00 10 00 00
        // gives First 16 but Address 1048576.
        var first = type switch
        {
            3 => (uint)(little ? raw[0] | raw[1] << 8 : raw[0] << 8 | raw[1]),
            _ => address,
        };
        return new(type, values, first, address);
    }

    /// <summary>
    /// Both readers swap bytes when little differs from BitConverter.IsLittleEndian; on a
    /// little-endian host an MM file's 42 arrives as 0x2A00 and is swapped back.
    /// </summary>
    private static ushort ReadUInt16(BinaryReader reader, bool little)
    {
        var value = reader.ReadUInt16();
        return little == BitConverter.IsLittleEndian ? value : System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(value);
    }

    private static uint ReadUInt32(BinaryReader reader, bool little)
    {
        var value = reader.ReadUInt32();
        return little == BitConverter.IsLittleEndian ? value : System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(value);
    }
}

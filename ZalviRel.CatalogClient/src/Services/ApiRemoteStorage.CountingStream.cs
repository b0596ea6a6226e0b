/*
 * Wraps a read-only stream and hands each non-zero read count to a progress sink, so an upload
 * body reports bytes as the HTTP send pulls them. Reads pass straight to the inner stream, while
 * seeking, writing and resizing throw.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace ZalviRel.CatalogClient.Services;

public sealed partial class ApiRemoteStorage
{
    /// <summary>
    /// Reports the bytes read from the stream — for an upload body, as the
    /// PUT sends them.
    /// </summary>
    private sealed class CountingStream(Stream inner, IProgress<long> reported) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        /// <summary>
        /// Length and Position read through to the inner stream, so a caller sizing the body from
        /// the wrapper still sees the file's length.
        /// </summary>
        public override long Length => inner.Length;

        public override long Position
        {
            get => inner.Position;
            set => throw new NotSupportedException();
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var read = await inner.ReadAsync(buffer, cancellationToken);
            // Zero marks end of stream and is not reported. Each report is one chunk, not a
            // running total: reads of 1 MB, 1 MB and 300 KB report those three numbers.
            if (read > 0)
            {
                reported.Report(read);
            }
            return read;
        }

        /// <summary>
        /// The array overload goes through the Memory overload, so those reads are reported once.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = inner.Read(buffer, offset, count);
            if (read > 0)
            {
                reported.Report(read);
            }
            return read;
        }

        /// <summary>
        /// Flush does nothing because nothing is ever written.
        /// </summary>
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

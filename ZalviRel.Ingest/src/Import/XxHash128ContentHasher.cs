using ZalviRel.Interfaces.Ingest;
using System.Buffers;
using System.IO.Hashing;

namespace ZalviRel.Ingest.Import;

/// <summary>
/// <see cref="IContentHasher"/> that produces lowercase-hex XXH128 content hashes for import.
/// Files are read sequentially through a pooled 1 MB buffer.
/// </summary>
public sealed class XxHash128ContentHasher : IContentHasher
{
    /// <summary>
    /// One megabyte, shared by the hash and copy loops; every read asks for exactly this many bytes
    /// even when the pool hands back a larger array.
    /// </summary>
    internal const int BufferSize = 1024 * 1024; // 1048576

    /// <summary>
    /// Computes the content hash of a file, streaming it through a buffer of 1048576 bytes.
    /// </summary>
    /// <param name="filePath">The file path to hash.</param>
    /// <param name="bytesRead">Optional progress reporter; receives the byte count of each read.</param>
    /// <param name="cancellationToken">Cancellation token propagated to file IO.</param>
    /// <returns>The lowercase-hex XXH128 content hash of the file.</returns>
    public async Task<string> ComputeHashAsync(string filePath, IProgress<long>? bytesRead = null, CancellationToken cancellationToken = default)
    {
        await using FileStream stream = OpenSequentialRead(filePath);
        XxHash128 hash = new();
        byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            int count;
            // Slice to BufferSize because a rented array may be longer than requested. A read of
            // zero marks end of file, so an empty file yields the hash of no input.
            while ((count = await stream.ReadAsync(buffer.AsMemory(0, BufferSize), cancellationToken)) > 0)
            {
                // Only the first count bytes are hashed; the tail of the buffer still holds data
                // from earlier reads.
                hash.Append(buffer.AsSpan(0, count));
                bytesRead?.Report(count);
            }
        }
        finally
        {
            // The buffer is returned even if a read throws or is cancelled, and it is not touched
            // after this point.
            ArrayPool<byte>.Shared.Return(buffer);
        }
        return Convert.ToHexStringLower(hash.GetCurrentHash());
    }

    /// <summary>
    /// For the copy path: copies the source to the target file chunk by chunk, flushes the target to disk,
    /// and then hashes the written target. The hash pass reports no progress, so a copy is reported once,
    /// by the bytes written.
    /// </summary>
    /// <param name="sourcePath">The original file to read.</param>
    /// <param name="targetPath">The clone target file to write and hash.</param>
    /// <param name="bytesCopied">Optional progress reporter; receives the byte count of each chunk written.</param>
    /// <param name="cancellationToken">Cancellation token propagated to file IO.</param>
    /// <returns>The lowercase-hex XXH128 content hash of the copied data.</returns>
    public async Task<string> CopyAndComputeHashAsync(string sourcePath, string targetPath, IProgress<long>? bytesCopied = null, CancellationToken cancellationToken = default)
    {
        await using (FileStream source = OpenSequentialRead(sourcePath))
        {
            // A buffer size of 1 leaves FileStream without its own buffer, so each write goes
            // straight through from the pooled array.
            await using (FileStream target = new(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.Asynchronous))
            {
                byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
                try
                {
                    int read;
                    while ((read = await source.ReadAsync(buffer.AsMemory(0, BufferSize), cancellationToken)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        bytesCopied?.Report(read);
                    }
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                }
                // The flush has to finish before the streams close and the file is reopened, so
                // the hash covers data that is already on disk.
                target.Flush(flushToDisk: true);
            }
        }
        // Hashing the written target instead of the source bytes means the result reflects what
        // actually landed on disk.
        return await ComputeHashAsync(targetPath, null, cancellationToken);
    }

    private static FileStream OpenSequentialRead(string path)
        => new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan | FileOptions.Asynchronous);
}

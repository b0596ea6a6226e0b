/*
 * Computes an XxHash128 digest of a file as lowercase hex, either by reading it alone or while
 * copying it to a new file. Both paths stream through a pooled 1 MB buffer, appending each chunk
 * to the hash and reporting its byte count as progress.
 */
using System.Buffers;
using System.IO.Hashing;

using ZalviRel.Interfaces.Ingest;

namespace ZalviRel.Ingest;

public sealed class XxHash128ContentHasher : IContentHasher
{
    internal const int BufferSize = 1024 * 1024; // 1 MB read buffer

    public async Task<string> ComputeHashAsync(
        string filePath,
        IProgress<long>? bytesRead = null,
        CancellationToken cancellationToken = default)
    {
        await using var stream = OpenSequentialRead(filePath);
        var hash = new XxHash128();
        var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            int bytes;
            // The slice caps each read at BufferSize even if the pool hands back a larger array. A
            // zero-byte read ends the loop, so an empty file yields the digest of no input.
            while ((bytes = await stream.ReadAsync(buffer.AsMemory(0, BufferSize), cancellationToken)) > 0)
            {
                hash.Append(buffer.AsSpan(0, bytes));
                // Each report carries only this chunk's size, not a running total.
                bytesRead?.Report(bytes);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
        return Convert.ToHexStringLower(hash.GetCurrentHash());
    }

    public async Task<string> CopyAndComputeHashAsync(
        string sourcePath,
        string targetPath,
        IProgress<long>? bytesCopied = null,
        CancellationToken cancellationToken = default)
    {
        await using var source = OpenSequentialRead(sourcePath);
        // FileMode.Create truncates an existing target. A buffer size of 1 turns off FileStream's
        // own buffering.
        await using var target = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None,
            bufferSize: 1, FileOptions.Asynchronous);
        var hash = new XxHash128();
        var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            int read;
            while ((read = await source.ReadAsync(buffer.AsMemory(0, BufferSize), cancellationToken)) > 0)
            {
                hash.Append(buffer.AsSpan(0, read));
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                bytesCopied?.Report(read);
            }
        }
        finally
        {
            // Runs on cancellation or I/O failure too, so the rented array always goes back to the
            // pool.
            ArrayPool<byte>.Shared.Return(buffer);
        }
        return Convert.ToHexStringLower(hash.GetCurrentHash());
    }

    private static FileStream OpenSequentialRead(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
}

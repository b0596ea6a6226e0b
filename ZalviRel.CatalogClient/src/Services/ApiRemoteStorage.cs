using System.Buffers;
using System.Buffers.Text;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using ZalviRel.CatalogClient.Http;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Interfaces.Storage;
using Microsoft.Win32.SafeHandles;

namespace ZalviRel.CatalogClient.Services;

/// <summary>
/// The managed host's side of the bucket.
///
/// Every call goes to the catalog API, which sizes, lists, deletes and
/// signs; file bytes travel over the addresses it signs. The method shapes
/// match the other remote storage so the engines that upload, download and
/// prune archive leaves have no branch in them.
/// </summary>
/// <param name="direct">
/// The raw client, with no catalog headers and no retries. The bytes go
/// over the address the API signed, never through it.
/// </param>
public sealed partial class ApiRemoteStorage(CatalogHttpClient client, HttpClient direct) : IRemoteStorage, IObjectSigner
{
    /// <summary>
    /// Every field is empty or a fixed flag, so a caller reading these settings learns nothing
    /// about the bucket.
    /// </summary>
    public Task<RemoteStorageSettings> GetSettingsAsync(CancellationToken cancellationToken = default) =>
        // The API's own settings carry the bucket's secret key and are
        // never handed over — and nothing reads them anyway: the engines
        // work over the methods below.
        Task.FromResult(new RemoteStorageSettings(
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            string.Empty,
            false,
            true));

    public async Task<RemoteStorageCheck> CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // An empty batch costs the API nothing: it still has to read the
            // settings and build a client, and that is the whole of what is
            // being asked — whether it can reach the bucket.
            await client.PostAsync<string[], Dictionary<string, long>>("../storage/sizes", [], cancellationToken);
            // Reaching here means the API answered the empty batch without error; the dictionary
            // it returns is not looked at.
            return new RemoteStorageCheck(true, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation becomes a failed check carrying its message
            // rather than an exception; cancellation still propagates.
            return new RemoteStorageCheck(false, ex.Message);
        }
    }

    public async Task<long?> GetSizeAsync(
        string key,
        CancellationToken cancellationToken = default)
    {
        var sizes = await GetSizesAsync([key], cancellationToken);
        // A key the API leaves out of the answer means no such object, reported as null rather
        // than as zero.
        return sizes.TryGetValue(key, out var size) ? size : null;
    }

    /// <summary>
    /// Sizes for many keys in one call, keyed by what was asked for —
    /// missing keys are absent. The pruner needs a size for every closed
    /// frame; a call per key is a round trip it would pay thousands of
    /// times over.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, long>> GetSizesAsync(
        IReadOnlyCollection<string> keys,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(keys);

        // An empty set answers locally with an empty map and makes no call to the API.
        if (keys.Count == 0)
        {
            return new Dictionary<string, long>(StringComparer.Ordinal);
        }

        // The keys are sent as given; whether duplicates are collapsed, and which comparer the
        // returned map uses, is up to the deserialised answer.
        return await client.PostAsync<string[], Dictionary<string, long>>(
            "../storage/sizes",
            keys.ToArray(),
            cancellationToken);
    }

    public Task<IReadOnlyDictionary<string, RemoteObject>> GetSizesUnderAsync(
        string keyPrefix,
        CancellationToken cancellationToken = default) =>
        // Nothing on the managed host counts a whole prefix: the pruner
        // counts the key set it already lists, and the offload preflight
        // reads the settings. Refusing here is cheaper than shipping
        // thousands of serialised stats back per call.
        throw new NotSupportedException("GetSizesUnderAsync is not available over the catalog API.");

    /// <summary>
    /// Uploads the file and returns once the bucket holds it.
    ///
    /// A file past the threshold cannot travel as one request: a single PUT
    /// has a ceiling and a server-side timer, and a large archive leaf can
    /// outlive both. Parts of <c>PartSizeBytes</c> go up separately, eight
    /// at a time; each carries the checksum of its own bytes.
    ///
    /// A smaller file goes in one PUT, carrying the checksum of the whole
    /// file, to an address the API signs as the bytes are about to move
    /// (<see cref="PresignPutAsync"/>).
    /// </summary>
    public async Task UploadFileAsync(
        string key,
        string localPath,
        IProgress<long>? bytesSent = null,
        CancellationToken cancellationToken = default)
    {
        var info = new FileInfo(localPath);

        // A file of exactly the threshold still goes in one PUT; only a larger one is split into
        // parts.
        if (info.Length > MultipartThresholdBytes)
        {
            await UploadInPartsAsync(key, info, bytesSent, cancellationToken);
            return;
        }

        // The whole file is read once here for the hash and again below for the body, so a file
        // changed in between fails the bucket's checksum comparison instead of storing different
        // bytes.
        var checksum = await ComputeChecksumAsync(localPath, cancellationToken);
        var signedUrl = await PresignPutAsync(new UploadRequest(key, info.Length, checksum), cancellationToken);

        await using var source = OpenSequential(localPath);
        // Progress is reported as the PUT pulls the body through the counting wrapper, not after
        // the response arrives.
        Stream body = bytesSent is null ? source : new CountingStream(source, bytesSent);

        using var content = new StreamContent(body, FileBufferBytes);
        content.Headers.Add("x-amz-checksum-sha256", checksum);
        // The length is set from the FileInfo taken earlier; a file that grows or shrinks
        // afterwards no longer matches what the request announces.
        content.Headers.ContentLength = info.Length;

        using var request = new HttpRequestMessage(HttpMethod.Put, signedUrl) { Content = content };
        using var response = await direct.SendAsync(request, cancellationToken);
        await EnsureBucketAcceptedAsync(response, key, cancellationToken);
    }

    /// <summary>
    /// Downloads the object to <paramref name="localPath"/>, asking the API for a
    /// signed GET address first. The bytes come over that address, not through
    /// the API.
    /// </summary>
    public async Task DownloadFileAsync(
        string key,
        string localPath,
        IProgress<long>? bytesReceived = null,
        CancellationToken cancellationToken = default)
    {
        // The lifetime argument is ignored by SignGetAsync, so default here asks for nothing in
        // particular.
        var signedUrl = await SignGetAsync(key, default, cancellationToken);

        // The directory is created before the GET, so it exists even when the object turns out to
        // be missing.
        Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);

        // ResponseHeadersRead lets the status be checked before the body is streamed, rather than
        // buffering a whole archive leaf in memory.
        using var response = await direct.GetAsync(
            signedUrl,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        await EnsureBucketAcceptedAsync(response, key, cancellationToken);

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        // FileMode.Create truncates any existing file, so a download that fails partway leaves a
        // partial file behind.
        await using var target = new FileStream(localPath, new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            BufferSize = FileBufferBytes,
            Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
        });

        var buffer = new byte[FileBufferBytes];
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken);
            if (read <= 0)
            {
                break;
            }

            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            // Progress is reported per chunk written, so the reported totals add up to the bytes
            // on disk.
            bytesReceived?.Report(read);
        }
    }

    /// <summary>
    /// Write goes through the API rather than to the bucket directly.
    /// </summary>
    public async Task WriteTextAsync(
        string key,
        string content,
        CancellationToken cancellationToken = default) =>
        await client.SendContentAsync(
            HttpMethod.Put,
            "../storage/text?key=" + Uri.EscapeDataString(key),
            new StringContent(content, Encoding.UTF8, "application/json"),
            cancellationToken);

    public async Task<string?> ReadTextAsync(
        string key,
        CancellationToken cancellationToken = default)
    {
        // The API returns the stored JSON string; unwrap to the raw text.
        var raw = await client.GetTextOrNullAsync(
            "../storage/text?key=" + Uri.EscapeDataString(key), cancellationToken);

        // Null means the API found no text for the key; anything else is passed through
        // UnwrapLegacyText.
        return raw is null ? null : RemoteStorageDefaults.UnwrapLegacyText(raw);
    }

    public async Task<IReadOnlyList<string>> ListKeysAsync(
        string keyPrefix,
        CancellationToken cancellationToken = default) =>
        await client.GetAsync<List<string>>(
            "../storage/list?keyPrefix=" + Uri.EscapeDataString(keyPrefix), cancellationToken);

    /// <summary>
    /// Deletes a single object via the API. Needed by the archive pruner to
    /// reclaim storage from served-out frames.
    /// </summary>
    public async Task DeleteAsync(string key, CancellationToken cancellationToken = default) =>
        await client.SendAsync<string>(
            HttpMethod.Delete,
            "../storage/object?key=" + Uri.EscapeDataString(key),
            null,
            cancellationToken);

    // -- presigned URLs. The method shapes match the other remote storage
    //    so the engines that upload, download and prune the archive stay
    //    unaware of which side of the wire they run on. The API signs; the
    //    lifetime it gives an address is its own.
    //
    //    -------------------------------------------------------------------

    public async Task<Uri> SignGetAsync(
        string key,
        TimeSpan lifetime,
        CancellationToken cancellationToken = default)
    {
        var signed = await client.PostAsync<string[], Dictionary<string, string>>(
            "../storage/presign/get",
            [key],
            cancellationToken);

        // The indexer throws KeyNotFoundException if the API signs nothing for the key; the
        // requested lifetime is never sent.
        return new Uri(signed[key]);
    }

    public async Task<Uri> SignPutAsync(
        string key,
        TimeSpan lifetime,
        string checksumSha256Base64,
        CancellationToken cancellationToken = default)
    {
        // The size is sent as zero and the lifetime is not sent, so only the key and checksum
        // shape this signature.
        var signed = await client.PostAsync<UploadRequest[], Dictionary<string, string>>(
            "../storage/presign/put",
            [new UploadRequest(key, 0, checksumSha256Base64)],
            cancellationToken);

        return new Uri(signed[key]);
    }

    /// <summary>
    /// These multipart members throw, so callers outside this class cannot drive parts;
    /// UploadInPartsAsync calls the routes directly.
    /// </summary>
    public Task<string> StartMultipartAsync(string key, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException(
            "A managed host uploads large files through UploadFileAsync, which drives the multipart routes itself. " +
            "Signing single parts from outside is not offered.");

    public Task<Uri> SignPartAsync(
        string key,
        string uploadId,
        int partNumber,
        TimeSpan lifetime,
        string checksumSha256Base64,
        CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("See StartMultipartAsync.");

    public Task CompleteMultipartAsync(
        string key,
        string uploadId,
        IReadOnlyCollection<UploadedPart> parts,
        CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("See StartMultipartAsync.");

    public Task AbortMultipartAsync(string key, string uploadId, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("See StartMultipartAsync.");

    /// <summary>
    /// The largest transfer one request will carry. Past it a single PUT
    /// has a ceiling and a server-side timer; parts keep each round trip
    /// short enough that a dropped connection costs one part, not the file.
    /// </summary>
    private const long MultipartThresholdBytes = 64L * 1024 * 1024;

    /// <summary>
    /// At 16 MiB per part, a 100 MiB file becomes seven parts: six full ones and a last of 4 MiB.
    /// </summary>
    private const int PartSizeBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Used both as the per-file parallelism and as the size of the process-wide buffer pool, so at
    /// most eight part buffers are live at once.
    /// </summary>
    private const int PartConcurrency = 8;

    /// <summary>
    /// The transfers this host can carry, shared by every upload in the
    /// process. An offload that drains a whole archive promotes hundreds of
    /// files at once, and each of them holds a part buffer while it is in
    /// flight — without a pool the host would be reading the whole archive
    /// into memory, which is the thing parts exist to avoid.
    /// </summary>
    private static readonly SemaphoreSlim PartBuffers = new(PartConcurrency);

    /// <summary>
    /// With the backoff below, waits are 2, 8 and 18 seconds, about 28 seconds before the fourth
    /// and last try fails.
    /// </summary>
    private const int Attempts = 4;

    /// <summary>
    /// What the transfer loops read through — one megabyte, not the default
    /// four kilobytes. A file read in 4 KB turns hundreds of NVMe-resident
    /// frames into hundreds of thousands of system calls. Advice rather than
    /// a promise: the file system still decides what reaches the disk.
    /// </summary>
    private const int FileBufferBytes = 1 << 20;

    /// <summary>
    /// Opens a file for a single forward pass. <see
    /// cref="FileOptions.SequentialScan"/> is advice the operating system
    /// may use to read ahead further and keep pages behind the reader out
    /// of the cache; it changes nothing about what is read or how fast.
    /// </summary>
    private static FileStream OpenSequential(string path) =>
        new(
            path,
            new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.Read,
                BufferSize = FileBufferBytes,
                Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
            });

    /// <summary>
    /// Upload requests waiting their turn at the API. The callers arrive on
    /// different threads, and without this they would have to take turns
    /// waiting on each other.
    /// </summary>
    private readonly Lock _presignSync = new();
    /// <summary>
    /// Replaced rather than cleared when a batch is taken, so a drainer can keep iterating its list
    /// while new waiters land in a fresh one.
    /// </summary>
    private List<PresignWaiter> _presignWaiting = [];
    /// <summary>
    /// True while some thread owns draining; it is set and cleared only under _presignSync.
    /// </summary>
    private bool _presignInFlight;

    private sealed record PresignWaiter(UploadRequest Wanted)
    {
        /// <summary>
        /// The waiters' continuations run asynchronously, so the drainer is
        /// not held up by them and goes on to build the next batch.
        /// </summary>
        public TaskCompletionSource<string> Signed { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// The address a single upload is about to be sent to, signed as the
    /// bytes are about to move.
    ///
    /// Concurrent uploads are gathered into batches rather than each asking
    /// on its own. The wait only happens while another batch is out at the
    /// API; a lone upload still signs, and goes, immediately.
    /// </summary>
    private async Task<string> PresignPutAsync(UploadRequest wanted, CancellationToken cancellationToken)
    {
        // Each caller owns one waiter; a repeated key within a batch would be resolved from a
        // single entry of the signed map.
        var waiter = new PresignWaiter(wanted);

        List<PresignWaiter>? drain;

        lock (_presignSync)
        {
            _presignWaiting.Add(waiter);
            // Only the caller that finds no batch in flight becomes the drainer; the others just
            // queue and wait.
            drain = _presignInFlight ? null : TakeWaitingLocked();
        }

        if (drain is not null)
        {
            // The drainer keeps signing later batches, so its own result may already be set long
            // before this returns.
            await DrainPresignAsync(drain);
        }

        // Cancellation abandons only this caller's wait; the batch it joined is still signed with
        // CancellationToken.None.
        return await waiter.Signed.Task.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Takes everything waiting and keeps it until that has been signed.
    /// Caller holds <see cref="_presignSync"/>.
    /// </summary>
    private List<PresignWaiter> TakeWaitingLocked()
    {
        // Set under the lock in the same step that empties the list, so no waiter can be left
        // queued with nobody draining.
        _presignInFlight = true;

        var batch = _presignWaiting;
        _presignWaiting = [];

        return batch;
    }

    /// <summary>
    /// Signs batch after batch until none is waiting, so whichever thread
    /// found none out at the API carries everyone behind it.
    /// </summary>
    private async Task DrainPresignAsync(List<PresignWaiter> batch)
    {
        while (true)
        {
            try
            {
                // CancellationToken.None because the batch serves other callers too; one caller
                // cancelling must not fail theirs.
                var signed = await client.PostAsync<UploadRequest[], Dictionary<string, string>>(
                    "../storage/presign/put",
                    [.. batch.Select(item => item.Wanted)],
                    CancellationToken.None);

                foreach (var item in batch)
                {
                    // A key the API leaves unsigned fails only that waiter, not the whole batch.
                    if (signed.TryGetValue(item.Wanted.Key, out var url))
                    {
                        item.Signed.TrySetResult(url);
                    }
                    else
                    {
                        item.Signed.TrySetException(
                            new IOException($"The server signed no upload for '{item.Wanted.Key}'."));
                    }
                }
            }
            catch (Exception ex)
            {
                // Every request in the batch fails with it.
                foreach (var item in batch)
                {
                    // TrySetException is a no-op for waiters already resolved earlier in the loop.
                    item.Signed.TrySetException(ex);
                }
            }

            lock (_presignSync)
            {
                // Checked under the same lock as the enqueue, so a waiter added after this point
                // finds _presignInFlight false and drains itself.
                if (_presignWaiting.Count == 0)
                {
                    _presignInFlight = false;
                    return;
                }

                batch = TakeWaitingLocked();
            }
        }
    }

    private async Task UploadInPartsAsync(
        string key,
        FileInfo file,
        IProgress<long>? bytesSent,
        CancellationToken cancellationToken)
    {
        // Every part's checksum is known before anything is sent: the parts
        // call wants each one's, and the complete call wants the parts back
        // in order with the ETag each one earned.
        var checksums = await ComputePartChecksumsAsync(file, cancellationToken);

        // The start call carries an empty checksum; the per-part checksums go with the parts
        // request instead.
        var started = await client.PostAsync<UploadRequest, StartedUpload>(
            "../storage/multipart/start",
            new UploadRequest(key, file.Length, string.Empty),
            cancellationToken);

        // Indexed by part index, so parallel uploads land in part order without sorting.
        var finished = new FinishedPart[checksums.Count];

        // Every part is signed in one call up front; a part whose signature
        // is rejected by the time it goes asks again (SendPartAsync).
        try
        {
            // Keys are part numbers starting at 1, which is why part index i looks up i + 1.
            var signed = await client.PostAsync<PartsRequest, Dictionary<int, string>>(
                "../storage/multipart/parts",
                new PartsRequest(
                    key,
                    started.UploadId,
                    [.. checksums.Select((checksum, index) => new PartRequest(index + 1, checksum))]),
                cancellationToken);

            // The length is taken from the FileInfo from before hashing; the part sizes below come
            // from it, not from the file as it is now.
            var length = file.Length;

            // One handle, shared by the parts: positional reads need no
            // cursor of their own.
            using var handle = File.OpenHandle(
                file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.Asynchronous);

            // Parallel.ForAsync stops starting new parts on the first failure and rethrows it,
            // sending control to the abort below.
            await Parallel.ForAsync(
                0,
                checksums.Count,
                new ParallelOptions { MaxDegreeOfParallelism = PartConcurrency, CancellationToken = cancellationToken },
                async (index, token) => finished[index] = await UploadPartAsync(
                    handle,
                    file.FullName,
                    key,
                    started.UploadId,
                    index,
                    length,
                    signed[index + 1],
                    checksums[index],
                    bytesSent,
                    token));

            // Complete is retried only on the passing failures that IsPassing lists; a 4xx answer
            // fails at once.
            await WithRetriesAsync(
                async () =>
                {
                    await client.SendAsync<CompleteRequest>(
                        HttpMethod.Post,
                        "../storage/multipart/complete",
                        new CompleteRequest(key, started.UploadId, finished),
                        cancellationToken);
                    return true;
                },
                cancellationToken);
        }
        catch
        {
            // An upload the bucket never completes keeps its parts; aborting
            // releases them. A failed abort must not mask the failure the
            // caller needs to see.
            try
            {
                // CancellationToken.None so a cancelled upload still releases its parts at the
                // bucket.
                await client.SendAsync<AbortRequest>(
                    HttpMethod.Post,
                    "../storage/multipart/abort",
                    new AbortRequest(key, started.UploadId),
                    CancellationToken.None);
            }
            catch (Exception abortFailure) when (abortFailure is not OperationCanceledException)
            {
                // The original failure is the one worth reporting.
            }

            // Rethrows the original exception, including cancellation, after the abort attempt.
            throw;
        }
    }

    /// <summary>
    /// One part, in full. Reads from the shared read-only
    /// <paramref name="handle"/> at the part's offset with positional
    /// reads — any thread may read concurrently, so no buffer is wasted
    /// waiting on an earlier part still being read and hashed.
    /// </summary>
    private async Task<FinishedPart> UploadPartAsync(
        SafeFileHandle handle,
        string path,
        string key,
        string uploadId,
        int index,
        long length,
        string signedUrl,
        string checksum,
        IProgress<long>? bytesSent,
        CancellationToken cancellationToken)
    {
        var partNumber = index + 1;
        // The long cast keeps the offset from overflowing int; part 200 begins at 3,355,443,200
        // bytes.
        var offset = index * (long)PartSizeBytes;
        // Only the last part can be short; e.g. a 100 MiB file's seventh part is 4 MiB.
        var size = (int)Math.Min(PartSizeBytes, length - offset);

        // The pool slot is taken before the buffer is rented, so no more than eight part buffers
        // exist across all uploads.
        await PartBuffers.WaitAsync(cancellationToken);

        Memory<byte> part;
        // Rent may hand back a larger array; only the first size bytes are read, hashed and sent.
        var buffer = ArrayPool<byte>.Shared.Rent(size);
        try
        {
            part = buffer.AsMemory(0, size);
            await ReadPartAsync(handle, part, offset, partNumber, path, cancellationToken);

            // The retry belongs here, around the PUT — the reads above happen
            // once, and a retry sends the same buffer again.
            using var response = await WithRetriesAsync(
                () => SendPartAsync(key, uploadId, partNumber, signedUrl, part, checksum, cancellationToken),
                cancellationToken);

            // Checked once the retries are done, on the response that
            // succeeded.
            var etag = response.Headers.ETag?.Tag
                ?? throw new IOException($"The bucket accepted part {partNumber} of '{key}' without returning an ETag.");

            var result = new FinishedPart(partNumber, etag, checksum);
            // Progress is reported once per part after it succeeds, so retried bytes are not
            // counted twice.
            bytesSent?.Report(size);
            return result;
        }
        finally
        {
            // Returned only after the response is done, since every attempt's content points into
            // this buffer.
            ArrayPool<byte>.Shared.Return(buffer);
            PartBuffers.Release();
        }
    }

    /// <summary>
    /// Positional reads tolerate a read shorter than the buffer — unlike a
    /// stream — so this loops until the part is full or the file ends.
    /// </summary>
    private static async Task ReadPartAsync(
        SafeFileHandle handle,
        Memory<byte> part,
        long offset,
        int partNumber,
        string path,
        CancellationToken cancellationToken)
    {
        var read = 0;
        while (read < part.Length)
        {
            var chunk = await RandomAccess.ReadAsync(handle, part[read..], offset + read, cancellationToken);
            // Zero bytes read before the part is full means the file is shorter than when its
            // checksums were taken.
            if (chunk == 0)
            {
                throw new IOException(
                    $"'{path}' ended while part {partNumber} was being read — " +
                    "the file changed since its checksums were taken.");
            }

            read += chunk;
        }
    }

    private async Task<HttpResponseMessage> SendPartAsync(
        string key,
        string uploadId,
        int partNumber,
        string signedUrl,
        ReadOnlyMemory<byte> part,
        string checksum,
        CancellationToken cancellationToken)
    {
        // Only the first response can be a 403 here; a 403 after the refresh goes to
        // EnsureBucketAcceptedAsync and fails as an IOException.
        var response = await PutPartOnceAsync(signedUrl);

        // One trip, not two: the address almost always still works.
        if (response.StatusCode != HttpStatusCode.Forbidden)
        {
            await EnsureBucketAcceptedAsync(response, $"{key} (part {partNumber})", cancellationToken);
            return response;
        }

        // Disposed before re-signing so the rejected connection is released rather than held
        // during the API call.
        response.Dispose();

        // Only a rejected signature earns the part another — the transfer
        // may have run for longer than its signature allowed.
        var refreshed = await client.PostAsync<PartsRequest, Dictionary<int, string>>(
            "../storage/multipart/parts",
            new PartsRequest(key, uploadId, [new PartRequest(partNumber, checksum)]),
            cancellationToken);

        // The refreshed address is used only for this attempt; a later retry of the same part
        // starts again from the original signedUrl.
        response = await PutPartOnceAsync(refreshed[partNumber]);
        await EnsureBucketAcceptedAsync(response, $"{key} (part {partNumber})", cancellationToken);
        return response;

        async Task<HttpResponseMessage> PutPartOnceAsync(string url)
        {
            // A ReadOnlyMemoryContent per attempt: it travels in one message,
            // and a retry builds a fresh one rather than resending a disposed
            // body. The bytes are the caller's buffer, shared by the attempts.
            using var content = new ReadOnlyMemoryContent(part);
            // The header must carry the same checksum the part was signed with, or the bucket
            // refuses the PUT.
            content.Headers.Add("x-amz-checksum-sha256", checksum);

            using var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = content };
            return await direct.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// Runs the step up to <see cref="Attempts"/> times, waiting longer
    /// before each new try.
    /// </summary>
    private static async Task<T> WithRetriesAsync<T>(
        Func<Task<T>> step,
        CancellationToken cancellationToken)
    {
        // Only connection trouble, timeouts, throttling and 5xx earn
        // another try.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await step();
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested && IsPassing(ex))
            {
                // After the fourth try the error propagates; non-passing errors skip the loop on
                // their first try.
                if (attempt == Attempts)
                {
                    // A timeout that outlives its retries names the operation
                    // for the host instead of surfacing a bare OperationCanceled.
                    if (ex is OperationCanceledException)
                    {
                        // A cancellation of the caller's own token is excluded by the filter
                        // above, so this only wraps timeouts.
                        throw new IOException("The transfer timed out on every try.", ex);
                    }

                    throw;
                }

                // Waits 2·attempt² seconds: 2, 8, then 18; cancelling the token ends the wait at
                // once.
                await Task.Delay(TimeSpan.FromSeconds(2 * attempt * attempt), cancellationToken);
            }
        }
    }

    /// <summary>
    /// What a retry can plausibly help with: a connection that failed or
    /// dropped, a timeout, throttling, or a 5xx — another try may succeed.
    /// </summary>
    private static bool IsPassing(Exception exception) => exception switch
    {
        HttpIOException or OperationCanceledException => true,

        // Without a status the request never produced a response — only
        // some of HttpRequestError's values mean that, hence the switch.
        HttpRequestException { StatusCode: null, HttpRequestError: not HttpRequestError.Unknown } => true,

        HttpRequestException { StatusCode: HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests } => true,
        HttpRequestException { StatusCode: HttpStatusCode statusCode } when statusCode >= HttpStatusCode.InternalServerError => true,

        _ => false,
    };

    private static async Task<IReadOnlyList<string>> ComputePartChecksumsAsync(
        FileInfo file,
        CancellationToken cancellationToken)
    {
        var checksums = new List<string>();

        await using var stream = OpenSequential(file.FullName);
        var buffer = new byte[PartSizeBytes];

        while (true)
        {
            // ReadAtLeastAsync fills a whole part except at end of file, so the cuts match the
            // offsets UploadPartAsync reads at.
            var read = await stream.ReadAtLeastAsync(buffer, PartSizeBytes, throwOnEndOfStream: false, cancellationToken);
            if (read == 0)
            {
                break;
            }

            // An empty file gives no checksums; such a file never reaches this path, since it is
            // not past the threshold.
            checksums.Add(Convert.ToBase64String(SHA256.HashData(buffer.AsSpan(0, read))));
        }

        return checksums;
    }

    /// <summary>
    /// What the bucket checks the bytes of a single-request upload against.
    /// </summary>
    private static async Task<string> ComputeChecksumAsync(
        string localPath,
        CancellationToken cancellationToken)
    {
        await using var stream = OpenSequential(localPath);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToBase64String(hash);
    }

    /// <summary>
    /// A rejected upload must not look like success: a stream that ends early
    /// produces a well-formed but wrong object.
    /// </summary>
    private static async Task EnsureBucketAcceptedAsync(
        HttpResponseMessage response,
        string key,
        CancellationToken cancellationToken)
    {
        // Returns without reading the body, so the caller still owns the response.
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        var reason = response.StatusCode switch
        {
            HttpStatusCode.BadRequest when body.Contains("BadDigest", StringComparison.Ordinal) =>
                "the bucket recomputed the checksum and it did not match",
            HttpStatusCode.Forbidden => "the signature was rejected — it may have expired",
            _ => $"the bucket answered {(int)response.StatusCode}",
        };

        // A 5xx becomes an HttpIOException so IsPassing treats it as worth retrying; every other
        // status is a plain IOException and fails at once.
        throw (int)response.StatusCode >= 500
            ? new HttpIOException(HttpRequestError.InvalidResponse, $"Transfer of '{key}' failed: {reason}.")
            : new IOException($"Transfer of '{key}' failed: {reason}.");
    }
}

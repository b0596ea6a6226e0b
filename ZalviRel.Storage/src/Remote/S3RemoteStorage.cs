/*
 * Implements remote object storage and URL signing against an S3-compatible service. Every public
 * operation first reads the connection settings through GetSettingsAsync, either directly or
 * through RequireConfiguredAsync, which throws when nothing is configured. It then builds a fresh
 * client with CreateClient, maps each caller key through the settings' Key method, and disposes
 * the client when the call returns. Size lookups choose between concurrent per-key HEAD requests
 * and one paginated listing of the keys' shared prefix, depending on how many distinct keys are
 * asked for. Multipart uploads run in order: StartMultipartAsync returns an upload id,
 * SignPartAsync signs numbered part URLs, and CompleteMultipartAsync or AbortMultipartAsync ends
 * it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Storage;

namespace ZalviRel.Storage.Remote;

/// <summary>
/// Remote storage on Amazon S3, or any server that speaks the same API - MinIO,
/// Cloudflare R2, Wasabi. That compatibility is why the endpoint override and
/// path-style addressing exist.
///
/// Credentials are read from the settings store on every operation rather than
/// held in the client at startup, so editing the settings does not leave the
/// upload engine holding yesterday's keys. The cost is constructing a client per
/// call, which is cheap next to what each call transfers.
/// </summary>
public sealed class S3RemoteStorage : IRemoteStorage, IObjectSigner
{
    /// <summary>Part size the transfer utility uses for multipart uploads.</summary>
    private const long MultipartThresholdBytes = 16L * 1024 * 1024;

    /// <summary>How many HEADs the per-key size resolve runs at once. Existence checks are tiny, so this is cheap - but it is not one serial HEAD per file either.</summary>
    private const int LookupConcurrency = 8;

    /// <summary>Above this many keys, one listing of the keys' common prefix replaces the per-key HEADs.</summary>
    private const int ListingThreshold = 250;

    /// <summary>
    /// The only state the instance holds; every operation reads its settings from here again.
    /// </summary>
    private readonly ISettingsRepository settingsRepository;

    /// <summary>
    /// The setting names GetSettingsAsync reads, one repository call each. A new setting must be
    /// added both here and in the mapping below, or it always reads as empty.
    /// </summary>
    private static readonly string[] SettingKeys =
    [
        "S3ServiceUrl", "S3Region", "S3Bucket", "S3Prefix",
        "S3AccessKeyId", "S3SecretAccessKey", "S3ForcePathStyle",
    ];

    public S3RemoteStorage(ISettingsRepository settings)
    {
        settingsRepository = settings;
    }

    public async Task<RemoteStorageSettings> GetSettingsAsync(CancellationToken cancellationToken = default)
    {
        // Keys with no stored value are simply absent from this dictionary.
        IReadOnlyDictionary<string, string> values = await GetValuesAsync(SettingKeys, cancellationToken);

        // Each string is trimmed, and a missing one becomes an empty string. ForcePathStyle is
        // true only when the stored text parses as the boolean true; a missing, blank or
        // unparseable value gives false.
        return new RemoteStorageSettings(
            ServiceUrl: Value("S3ServiceUrl"),
            Region: Value("S3Region"),
            Bucket: Value("S3Bucket"),
            Prefix: Value("S3Prefix"),
            AccessKeyId: Value("S3AccessKeyId"),
            SecretAccessKey: Value("S3SecretAccessKey"),
            ForcePathStyle: bool.TryParse(values.GetValueOrDefault("S3ForcePathStyle"), out bool force) && force);

        // Local function closing over values, so each field is looked up in the one dictionary
        // read above.
        string Value(string key) => values.GetValueOrDefault(key)?.Trim() ?? string.Empty;
    }

    /// <summary>The stored values of the given keys, one read per key; a key without a value is left out.</summary>
    private async Task<IReadOnlyDictionary<string, string>> GetValuesAsync(
        IReadOnlyList<string> keys, CancellationToken cancellationToken)
    {
        // Ordinal comparison, so setting names match exactly, including case.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string key in keys)
        {
            // Only a null result is treated as absent; an empty string returned by the repository
            // is kept.
            if (await settingsRepository.GetValueAsync(key, cancellationToken) is { } value)
            {
                values[key] = value;
            }
        }
        return values;
    }

    /// <summary>
    /// Probes the configured bucket and prefix, and turns any non-cancellation failure into a
    /// message instead of throwing.
    /// </summary>
    public async Task<RemoteStorageCheck> CheckAsync(CancellationToken cancellationToken = default)
    {
        RemoteStorageSettings configuration = await GetSettingsAsync(cancellationToken);

        if (!configuration.IsConfigured)
        {
            // A null message marks the unconfigured case, apart from a failed probe, which always
            // carries a Describe text.
            return new RemoteStorageCheck(Success: false, Message: null);
        }

        // The client is created inside the try, so a bad region name or endpoint is reported as a
        // failed check rather than thrown.
        try
        {
            using AmazonS3Client client = CreateClient(configuration);

            // A listing rather than a HEAD on the bucket itself, which not every
            // credential set may do while prefix writes are allowed.
            await client.ListObjectsV2Async(new ListObjectsV2Request
            {
                BucketName = configuration.Bucket,
                Prefix = configuration.Key(string.Empty),
                MaxKeys = 1,
            }, cancellationToken);

            // Any successful listing counts, even one that returns no objects.
            return new RemoteStorageCheck(Success: true, Message: null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter above and propagates to the caller;
            // everything else becomes a short reason.
            return new RemoteStorageCheck(Success: false, Describe(exception));
        }
    }

    /// <summary>
    /// Returns the byte size of each key that exists. Missing keys are left out, and any error
    /// other than a 404 propagates.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, long>> GetSizesAsync(
        IReadOnlyCollection<string> keys, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(keys);

        // Duplicates are removed with ordinal comparison, so the threshold below counts distinct
        // keys only.
        List<string> wanted = keys.Distinct(StringComparer.Ordinal).ToList();

        // An empty request returns at once, without reading settings or building a client.
        if (wanted.Count == 0)
        {
            return new Dictionary<string, long>(StringComparer.Ordinal);
        }

        // One listing of the keys' common prefix instead of a HEAD each.
        if (wanted.Count > ListingThreshold)
        {
            // For example, 251 distinct keys go to the listing path and 250 keys go to the HEAD
            // path.
            return await ListSizesAsync(wanted, cancellationToken);
        }

        // Concurrent because up to LookupConcurrency lookups complete and write at the same time.
        ConcurrentDictionary<string, long> sizes = new(StringComparer.Ordinal);

        RemoteStorageSettings configuration = await RequireConfiguredAsync(cancellationToken);
        using AmazonS3Client client = CreateClient(configuration);
        using SemaphoreSlim limit = new(LookupConcurrency);

        // A task is started for every key at once, but the semaphore lets only eight HEADs run
        // together. A non-404 failure faults WhenAll and is rethrown to the caller.
        await Task.WhenAll(wanted.Select(async key =>
        {
            // The wait sits outside the try, so Release runs only after a slot was actually taken.
            // A cancellation during the wait therefore releases nothing.
            await limit.WaitAsync(cancellationToken);

            try
            {
                GetObjectMetadataResponse response = await client.GetObjectMetadataAsync(
                    configuration.Bucket, configuration.Key(key), cancellationToken);

                // ContentLength of the metadata response is the object's stored size in bytes.
                sizes[key] = response.ContentLength;
            }
            catch (AmazonS3Exception exception) when (IsNotFound(exception))
            {
                // Absent keys simply do not appear, same as a no-such-key size read.
            }
            finally
            {
                // Released in finally so that a failed or not-found lookup still frees its slot
                // for the waiting tasks.
                limit.Release();
            }
        }));

        return sizes;
    }

    /// <summary>
    /// Lists everything under the shared prefix, which may include objects nobody asked for, then
    /// keeps only the wanted keys.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, long>> ListSizesAsync(
        IReadOnlyList<string> wanted, CancellationToken cancellationToken)
    {
        // If the keys share no prefix, this lists every object under the configured prefix.
        IReadOnlyDictionary<string, RemoteObject> listed = await GetSizesUnderAsync(CommonPrefix(wanted), cancellationToken);

        Dictionary<string, long> sizes = new(StringComparer.Ordinal);

        foreach (string key in wanted)
        {
            // Wanted keys that the listing did not return are left out, the same as a 404 on the
            // HEAD path.
            if (listed.TryGetValue(key, out RemoteObject item))
            {
                sizes[key] = item.SizeBytes;
            }
        }

        return sizes;
    }

    /// <summary>
    /// The longest prefix all the keys share; empty when they share none.
    /// </summary>
    internal static string CommonPrefix(IReadOnlyList<string> keys)
    {
        // Needs at least one key, because keys[0] throws on an empty list. ListSizesAsync only
        // calls it with more than ListingThreshold keys.
        ReadOnlySpan<char> prefix = keys[0].AsSpan();

        // The match is by characters, not path segments. For "logs/2a", "logs/2b" and "logs/3",
        // the prefix narrows to "logs/2" and then to "logs/".
        foreach (string key in keys)
        {
            int shared = 0;

            // Counts matching leading characters, stopping at the first difference or at the end
            // of the shorter string.
            while (shared < prefix.Length && shared < key.Length && prefix[shared] == key[shared])
            {
                shared++;
            }

            // Slicing the span narrows the candidate without allocating; only the final result is
            // turned into a string.
            prefix = prefix[..shared];

            // Once nothing is shared, no later key can extend the prefix, so the loop stops early.
            if (prefix.IsEmpty)
            {
                return string.Empty;
            }
        }

        return prefix.ToString();
    }

    /// <summary>
    /// Pages through the full listing under the given prefix and returns each object's size and
    /// last-modified time, keyed by the caller's key.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, RemoteObject>> GetSizesUnderAsync(
        string keyPrefix, CancellationToken cancellationToken = default)
    {
        RemoteStorageSettings configuration = await RequireConfiguredAsync(cancellationToken);
        using AmazonS3Client client = CreateClient(configuration);

        // The length of the mapped empty key, that is, how many leading characters Key adds before
        // any caller key. It is cut from each listed key so results come back in caller form.
        int strip = configuration.Key(string.Empty).Length;

        Dictionary<string, RemoteObject> sizes = new(StringComparer.Ordinal);
        // No MaxKeys is set, so each page holds whatever the server's default page size is.
        ListObjectsV2Request request = new()
        {
            BucketName = configuration.Bucket,
            Prefix = configuration.Key(keyPrefix),
        };

        ListObjectsV2Response page;

        do
        {
            page = await client.ListObjectsV2Async(request, cancellationToken);

            if (page.S3Objects is not null)
            {
                foreach (S3Object item in page.S3Objects)
                {
                    // A missing size becomes 0 and a missing modification time becomes the current
                    // time. LastModified is stamped with a zero offset.
                    sizes[item.Key[strip..]] = new RemoteObject(
                        item.Size ?? 0,
                        item.LastModified is { } modified
                            ? new DateTimeOffset(modified, TimeSpan.Zero)
                            : DateTimeOffset.UtcNow);
                }
            }

            // The continuation token carries over to the next request. The loop stops when
            // IsTruncated is false or null.
            request.ContinuationToken = page.NextContinuationToken;
        }
        while (page.IsTruncated == true);

        return sizes;
    }

    /// <summary>
    /// Returns null on a 404; any other S3 error propagates.
    /// </summary>
    public async Task<long?> GetSizeAsync(string key, CancellationToken cancellationToken = default)
    {
        RemoteStorageSettings configuration = await RequireConfiguredAsync(cancellationToken);
        using AmazonS3Client client = CreateClient(configuration);

        try
        {
            GetObjectMetadataResponse response = await client.GetObjectMetadataAsync(
                configuration.Bucket, configuration.Key(key), cancellationToken);

            return response.ContentLength;
        }
        catch (AmazonS3Exception exception) when (IsNotFound(exception))
        {
            return null;
        }
    }

    /// <summary>
    /// Uploads a local file through the transfer utility. It splits the file into 16 MiB parts and
    /// asks for SHA-256 checksums on the upload.
    /// </summary>
    public async Task UploadFileAsync(
        string key, string localPath, IProgress<long>? bytesSent = null, CancellationToken cancellationToken = default)
    {
        RemoteStorageSettings configuration = await RequireConfiguredAsync(cancellationToken);
        using AmazonS3Client client = CreateClient(configuration);
        using TransferUtility transfer = new(client);

        TransferUtilityUploadRequest request = new()
        {
            BucketName = configuration.Bucket,
            Key = configuration.Key(key),
            FilePath = localPath,
            PartSize = MultipartThresholdBytes,
            ChecksumAlgorithm = ChecksumAlgorithm.SHA256,
        };

        if (bytesSent is not null)
        {
            // Cumulative bytes already passed to the progress callback. The event reports running
            // totals, and the handler turns them into increments.
            long reported = 0;

            request.UploadProgressEvent += (_, args) =>
            {
                // For events at 5 MiB, 12 MiB and again 12 MiB, this reports 5 MiB, then 7 MiB,
                // and then nothing. A total that is not larger is ignored.
                long delta = args.TransferredBytes - Interlocked.Read(ref reported);

                if (delta > 0)
                {
                    // The read and the store are separate atomic steps, not one compare-and-swap.
                    Interlocked.Exchange(ref reported, args.TransferredBytes);
                    bytesSent.Report(delta);
                }
            };
        }

        await transfer.UploadAsync(request, cancellationToken);
    }

    public async Task DownloadFileAsync(
        string key, string localPath, IProgress<long>? bytesReceived = null, CancellationToken cancellationToken = default)
    {
        RemoteStorageSettings configuration = await RequireConfiguredAsync(cancellationToken);
        using AmazonS3Client client = CreateClient(configuration);
        using TransferUtility transfer = new(client);

        // Creates the parent directory first. A bare file name yields no directory, and this step
        // is skipped.
        string? directory = Path.GetDirectoryName(localPath);

        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        TransferUtilityDownloadRequest request = new()
        {
            BucketName = configuration.Bucket,
            Key = configuration.Key(key),
            FilePath = localPath,
        };

        if (bytesReceived is not null)
        {
            long reported = 0;

            // Same running-total-to-increment conversion as in UploadFileAsync, driven by the
            // download's write progress.
            request.WriteObjectProgressEvent += (_, args) =>
            {
                long delta = args.TransferredBytes - Interlocked.Read(ref reported);

                if (delta > 0)
                {
                    Interlocked.Exchange(ref reported, args.TransferredBytes);
                    bytesReceived.Report(delta);
                }
            };
        }

        await transfer.DownloadAsync(request, cancellationToken);
    }

    /// <summary>
    /// Stores text as one object labelled as UTF-8 JSON, replacing any object already at that key.
    /// </summary>
    public async Task WriteTextAsync(string key, string content, CancellationToken cancellationToken = default)
    {
        RemoteStorageSettings configuration = await RequireConfiguredAsync(cancellationToken);
        using AmazonS3Client client = CreateClient(configuration);

        // Single put: catalogues are small JSON documents.
        await client.PutObjectAsync(new PutObjectRequest
        {
            BucketName = configuration.Bucket,
            Key = configuration.Key(key),
            ContentBody = content,
            ContentType = "application/json; charset=utf-8",
        }, cancellationToken);
    }

    /// <summary>
    /// Reads the object as UTF-8 text and passes it through RemoteStorageDefaults.UnwrapLegacyText
    /// before returning. Returns null when the key does not exist.
    /// </summary>
    public async Task<string?> ReadTextAsync(string key, CancellationToken cancellationToken = default)
    {
        RemoteStorageSettings configuration = await RequireConfiguredAsync(cancellationToken);
        using AmazonS3Client client = CreateClient(configuration);

        try
        {
            using GetObjectResponse response = await client.GetObjectAsync(
                configuration.Bucket, configuration.Key(key), cancellationToken);

            using StreamReader reader = new(response.ResponseStream, System.Text.Encoding.UTF8);

            // The response and reader are disposed when this returns, which closes the response
            // stream.
            return RemoteStorageDefaults.UnwrapLegacyText(await reader.ReadToEndAsync(cancellationToken));
        }
        catch (AmazonS3Exception exception) when (IsNotFound(exception))
        {
            return null;
        }
    }

    /// <summary>
    /// Returns every key under the prefix in caller form, across all listing pages, in the order
    /// the server returns them.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListKeysAsync(string keyPrefix, CancellationToken cancellationToken = default)
    {
        RemoteStorageSettings configuration = await RequireConfiguredAsync(cancellationToken);
        using AmazonS3Client client = CreateClient(configuration);

        // The caller's prefix is mapped like any key, so listing stays inside the configured
        // prefix.
        string prefix = configuration.Key(keyPrefix);
        int strip = configuration.Key(string.Empty).Length;

        List<string> keys = [];
        ListObjectsV2Request request = new()
        {
            BucketName = configuration.Bucket,
            Prefix = prefix,
        };

        ListObjectsV2Response page;

        do
        {
            page = await client.ListObjectsV2Async(request, cancellationToken);

            if (page.S3Objects is not null)
            {
                // Cuts the same leading length as GetSizesUnderAsync, so the returned keys can be
                // passed back to this class's other methods.
                keys.AddRange(page.S3Objects.Select(item => item.Key[strip..]));
            }

            request.ContinuationToken = page.NextContinuationToken;
        }
        while (page.IsTruncated == true);

        return keys;
    }

    /// <summary>
    /// Deletes one object. Errors from the client, including for a missing key, are not caught
    /// here.
    /// </summary>
    public async Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        RemoteStorageSettings configuration = await RequireConfiguredAsync(cancellationToken);
        using AmazonS3Client client = CreateClient(configuration);

        await client.DeleteObjectAsync(configuration.Bucket, configuration.Key(key), cancellationToken);
    }

    /// <summary>
    /// Single-key form: signs a one-element batch and picks out that key's URL.
    /// </summary>
    public async Task<Uri> SignGetAsync(string key, TimeSpan lifetime, CancellationToken cancellationToken = default) =>
        (await SignGetAsync([key], lifetime, cancellationToken))[key];

    /// <summary>
    /// Builds time-limited GET URLs. A duplicate key in the input keeps only its last URL, because
    /// the dictionary indexer overwrites it.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, Uri>> SignGetAsync(
        IReadOnlyCollection<string> keys, TimeSpan lifetime, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(keys);

        // Signing is local once the region is known; the credentials are needed
        // only for the signature, not to talk to the store.
        RemoteStorageSettings configuration = await RequireConfiguredAsync(cancellationToken);
        using AmazonS3Client client = CreateClient(configuration);

        // Sized from the input count; ordinal comparison matches the key handling in the rest of
        // the class.
        Dictionary<string, Uri> urls = new(keys.Count, StringComparer.Ordinal);

        foreach (string key in keys)
        {
            // The expiry is computed per key from the current UTC time, so the URLs in one batch
            // can differ slightly in expiry.
            urls[key] = new Uri(await client.GetPreSignedURLAsync(new GetPreSignedUrlRequest
            {
                BucketName = configuration.Bucket,
                Key = configuration.Key(key),
                Verb = HttpVerb.GET,
                Expires = DateTime.UtcNow.Add(lifetime),
            }));
        }

        return urls;
    }

    /// <summary>
    /// Single-object form: builds a one-element batch and returns that key's URL.
    /// </summary>
    public async Task<Uri> SignPutAsync(
        string key, TimeSpan lifetime, string checksumSha256Base64, CancellationToken cancellationToken = default) =>
        (await SignPutAsync([(key, checksumSha256Base64)], lifetime, cancellationToken))[key];

    /// <summary>
    /// Signs PUT URLs bound to a SHA-256 digest. All digests are checked before settings are read,
    /// so one blank digest fails the whole batch before any signing.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, Uri>> SignPutAsync(
        IReadOnlyCollection<(string Key, string ChecksumSha256Base64)> objects,
        TimeSpan lifetime, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(objects);

        foreach ((string _, string digest) in objects)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(digest, nameof(objects));
        }

        // The digest goes into the signature, so the uploader must send that
        // digest as the checksum header.
        RemoteStorageSettings configuration = await RequireConfiguredAsync(cancellationToken);
        using AmazonS3Client client = CreateClient(configuration);

        Dictionary<string, Uri> urls = new(objects.Count, StringComparer.Ordinal);

        foreach ((string key, string digest) in objects)
        {
            GetPreSignedUrlRequest request = new()
            {
                BucketName = configuration.Bucket,
                Key = configuration.Key(key),
                Verb = HttpVerb.PUT,
                Expires = DateTime.UtcNow.Add(lifetime),
            };

            // Adding the checksum header before signing makes it part of the signature for this
            // URL.
            request.Headers["x-amz-checksum-sha256"] = digest;

            urls[key] = new Uri(await client.GetPreSignedURLAsync(request));
        }

        return urls;
    }

    /// <summary>
    /// Starts a multipart upload that declares SHA-256 checksums and returns its upload id.
    /// SignPartAsync, CompleteMultipartAsync and AbortMultipartAsync all need that id.
    /// </summary>
    public async Task<string> StartMultipartAsync(string key, CancellationToken cancellationToken = default)
    {
        RemoteStorageSettings configuration = await RequireConfiguredAsync(cancellationToken);
        using AmazonS3Client client = CreateClient(configuration);

        InitiateMultipartUploadResponse response = await client.InitiateMultipartUploadAsync(
            new InitiateMultipartUploadRequest
            {
                BucketName = configuration.Bucket,
                Key = configuration.Key(key),
                ChecksumAlgorithm = ChecksumAlgorithm.SHA256,
            }, cancellationToken);

        return response.UploadId;
    }

    /// <summary>
    /// Single-part form: wraps one part number and digest in a batch and returns its URL.
    /// </summary>
    public async Task<Uri> SignPartAsync(
        string key, string uploadId, int partNumber, TimeSpan lifetime,
        string checksumSha256Base64, CancellationToken cancellationToken = default) =>
        (await SignPartAsync(key, uploadId, [(partNumber, checksumSha256Base64)], lifetime, cancellationToken))[partNumber];

    /// <summary>
    /// Signs PUT URLs for numbered parts of one upload, each bound to its own SHA-256 digest.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, Uri>> SignPartAsync(
        string key, string uploadId, IReadOnlyCollection<(int PartNumber, string ChecksumSha256Base64)> parts,
        TimeSpan lifetime, CancellationToken cancellationToken = default)
    {
        // The upload id is checked first, so a missing id fails before the parts are inspected.
        ArgumentException.ThrowIfNullOrWhiteSpace(uploadId);
        ArgumentNullException.ThrowIfNull(parts);

        foreach ((int partNumber, string digest) in parts)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(digest, nameof(parts));
            // Part numbers start at 1; no upper bound is checked here.
            ArgumentOutOfRangeException.ThrowIfLessThan(partNumber, 1, nameof(parts));
        }

        RemoteStorageSettings configuration = await RequireConfiguredAsync(cancellationToken);
        using AmazonS3Client client = CreateClient(configuration);

        // Signing is local, so a whole batch costs no more than one part and the
        // uploader fetches every URL it is about to use in a single exchange.
        Dictionary<int, Uri> urls = new(parts.Count);

        foreach ((int partNumber, string digest) in parts)
        {
            GetPreSignedUrlRequest request = new()
            {
                BucketName = configuration.Bucket,
                Key = configuration.Key(key),
                Verb = HttpVerb.PUT,
                Expires = DateTime.UtcNow.Add(lifetime),
                UploadId = uploadId,
                PartNumber = partNumber,
            };

            request.Headers["x-amz-checksum-sha256"] = digest;

            // A repeated part number keeps only its last URL.
            urls[partNumber] = new Uri(await client.GetPreSignedURLAsync(request));
        }

        return urls;
    }

    /// <summary>
    /// Finishes a multipart upload from the parts the uploader reports, each with its part number,
    /// ETag and SHA-256 checksum.
    /// </summary>
    public async Task CompleteMultipartAsync(
        string key, string uploadId, IReadOnlyCollection<UploadedPart> parts, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(uploadId);
        ArgumentNullException.ThrowIfNull(parts);

        RemoteStorageSettings configuration = await RequireConfiguredAsync(cancellationToken);
        using AmazonS3Client client = CreateClient(configuration);

        // Parts are sorted by number before sending, so the caller may collect them in any order.
        await client.CompleteMultipartUploadAsync(new CompleteMultipartUploadRequest
        {
            BucketName = configuration.Bucket,
            Key = configuration.Key(key),
            UploadId = uploadId,
            PartETags = parts
                .OrderBy(part => part.PartNumber)
                .Select(part => new PartETag(part.PartNumber, part.ETag) { ChecksumSHA256 = part.ChecksumSha256 })
                .ToList(),
        }, cancellationToken);
    }

    /// <summary>
    /// Discards a multipart upload and the parts already stored under its id.
    /// </summary>
    public async Task AbortMultipartAsync(string key, string uploadId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(uploadId);

        RemoteStorageSettings configuration = await RequireConfiguredAsync(cancellationToken);
        using AmazonS3Client client = CreateClient(configuration);

        // Unfinished multipart uploads are billed; every failure path must reach here.
        await client.AbortMultipartUploadAsync(new AbortMultipartUploadRequest
        {
            BucketName = configuration.Bucket,
            Key = configuration.Key(key),
            UploadId = uploadId,
        }, cancellationToken);
    }

    /// <summary>
    /// Builds a client from one settings snapshot. A blank region becomes us-east-1 and is used for
    /// signing in both endpoint modes.
    /// </summary>
    private static AmazonS3Client CreateClient(RemoteStorageSettings configuration)
    {
        string region = string.IsNullOrWhiteSpace(configuration.Region) ? "us-east-1" : configuration.Region;

        AmazonS3Config config = new()
        {
            // The region is still used for signing when a custom endpoint is set.
            AuthenticationRegion = region,
            ForcePathStyle = configuration.ForcePathStyle,
        };

        // With no service URL, the standard endpoint for the region is used. Otherwise the given
        // URL is used and the region serves only for signing.
        if (string.IsNullOrWhiteSpace(configuration.ServiceUrl))
        {
            // Expects a region system name such as eu-west-2.
            config.RegionEndpoint = RegionEndpoint.GetBySystemName(region);
        }
        else
        {
            config.ServiceURL = configuration.ServiceUrl;
        }

        // Static keys taken straight from the settings, so each call uses whatever keys are stored
        // at that moment.
        return new AmazonS3Client(new BasicAWSCredentials(configuration.AccessKeyId, configuration.SecretAccessKey), config);
    }

    /// <summary>
    /// Read-and-check step at the start of every operation except GetSettingsAsync and CheckAsync.
    /// It throws InvalidOperationException when the settings are not configured.
    /// </summary>
    private async Task<RemoteStorageSettings> RequireConfiguredAsync(CancellationToken cancellationToken)
    {
        RemoteStorageSettings configuration = await GetSettingsAsync(cancellationToken);

        return configuration.IsConfigured
            ? configuration
            : throw new InvalidOperationException(
                "No S3 bucket is configured. Set bucket, access key and secret key in the settings first.");
    }

    /// <summary>
    /// Only HTTP 404 counts as not found; other status codes are left to propagate.
    /// </summary>
    private static bool IsNotFound(AmazonS3Exception exception) =>
        exception.StatusCode == System.Net.HttpStatusCode.NotFound;

    /// <summary>A short reason for a status line; the full exception belongs in the log, not the banner.</summary>
    private static string Describe(Exception exception)
    {
        // Builds the short reason text that CheckAsync returns as its failure message.
        Exception cause = exception;

        // Unwrap to the innermost message: an AggregateException or a wrapped
        // exception otherwise reads as a generic failure while the useful line
        // is further down.
        while (cause.InnerException is { } inner)
        {
            cause = inner;
        }

        // The message comes from the innermost exception, but the status code comes from the outer
        // exception only when that one is an AmazonS3Exception with a non-zero status. A 403 thus
        // reads as the inner text followed by " (403)".
        return exception switch
        {
            AmazonS3Exception { StatusCode: not 0 } s3 =>
                string.Create(CultureInfo.InvariantCulture, $"{cause.Message} ({(int)s3.StatusCode})"),
            _ => cause.Message,
        };
    }
}

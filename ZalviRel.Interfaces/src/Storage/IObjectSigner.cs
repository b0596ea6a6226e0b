using ZalviRel.Core.Storage.Remote;

namespace ZalviRel.Interfaces.Storage;

/// <summary>
/// Signs short-lived URLs a browser or mover follows to read and write remote originals directly, without the
/// bytes passing through this server. Implemented over the S3 API — MinIO in this project, anything
/// S3-compatible after it.
/// </summary>
public interface IObjectSigner
{
    /// <summary>
    /// Signs a read URL for one object key, valid for the given lifetime; the batch overload below
    /// calls this once per key.
    /// </summary>
    Task<Uri> SignGetAsync(string key, TimeSpan lifetime, CancellationToken cancellationToken = default);

    /// <param name="checksumSha256Base64">The declared digest, signed in rather than taken on faith — the store recomputes.</param>
    Task<Uri> SignPutAsync(string key, TimeSpan lifetime, string checksumSha256Base64,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens a multipart upload for the key and returns the store's upload id, which every later
    /// part, completion or abort call for that upload must carry.
    /// </summary>
    Task<string> StartMultipartAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Signs a write URL for one numbered part of an open multipart upload, bound to that part's
    /// declared SHA-256 digest.
    /// </summary>
    Task<Uri> SignPartAsync(string key, string uploadId, int partNumber, TimeSpan lifetime,
        string checksumSha256Base64, CancellationToken cancellationToken = default);

    /// <summary>
    /// Joins the uploaded parts into the final object under the key; the parts passed here are what
    /// the store assembles.
    /// </summary>
    Task CompleteMultipartAsync(string key, string uploadId, IReadOnlyCollection<UploadedPart> parts,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Abandons an open multipart upload by its id.
    /// </summary>
    Task AbortMultipartAsync(string key, string uploadId, CancellationToken cancellationToken = default);

    // ------------------------------------------------------------------
    // Batch signing
    //
    // The defaults below are sequential over the single-object calls.
    // ------------------------------------------------------------------

    /// <summary>Signs a read URL for each key; a key absent from the result could not be signed.</summary>
    /// <remarks>Default: sequential over the single-object call. Implementations are encouraged to override to use a batch protocol.</remarks>
    public async Task<IReadOnlyDictionary<string, Uri>> SignGetAsync(
        IReadOnlyCollection<string> keys, TimeSpan lifetime, CancellationToken cancellationToken = default)
    {
        // Keys are compared ordinally, so keys differing only in case get separate entries; a
        // repeated key is signed again and its later URL overwrites the earlier one. A throw from
        // the single call ends the loop and discards the URLs already signed.
        ArgumentNullException.ThrowIfNull(keys);
        var urls = new Dictionary<string, Uri>(StringComparer.Ordinal);
        foreach (var key in keys)
            urls[key] = await SignGetAsync(key, lifetime, cancellationToken);
        return urls;
    }

    /// <summary>Signs a write URL per object, each with the digest the URL is bound to; an object absent from the result could not be signed.</summary>
    public async Task<IReadOnlyDictionary<string, Uri>> SignPutAsync(
        IReadOnlyCollection<(string Key, string ChecksumSha256Base64)> objects, TimeSpan lifetime,
        CancellationToken cancellationToken = default)
    {
        // A key listed twice keeps only the URL signed with its last digest.
        ArgumentNullException.ThrowIfNull(objects);
        var urls = new Dictionary<string, Uri>(StringComparer.Ordinal);
        foreach (var (key, checksum) in objects)
            urls[key] = await SignPutAsync(key, lifetime, checksum, cancellationToken);
        return urls;
    }

    /// <summary>Signs write URLs for several parts of one multipart upload.</summary>
    public async Task<IReadOnlyDictionary<int, Uri>> SignPartAsync(
        string key, string uploadId, IReadOnlyCollection<(int PartNumber, string ChecksumSha256Base64)> parts,
        TimeSpan lifetime, CancellationToken cancellationToken = default)
    {
        // A part number listed twice keeps only its last URL; numbers are used as given, with no
        // check of range or order here.
        ArgumentNullException.ThrowIfNull(parts);
        var urls = new Dictionary<int, Uri>();
        foreach (var (partNumber, checksum) in parts)
            urls[partNumber] = await SignPartAsync(key, uploadId, partNumber, lifetime, checksum, cancellationToken);
        return urls;
    }
}

using ZalviRel.Core.Storage.Remote;

namespace ZalviRel.Interfaces.Storage;

/// <summary>
/// Byte-level access to a collaboration remote: a shared network volume today, S3-compatible
/// object storage later. Everything above it — a manifest, a three-way comparison, a pull — is
/// the same regardless of what's underneath; only this layer changes.
///
/// Keys are '/'-separated and relative to a fixed root the implementation is configured with, so
/// none of a project's paths leak a Mac's or a Windows PC's mount point.
///
/// URL signing (short-lived share links) is deliberately NOT here. It's an object-storage
/// capability a file volume doesn't have, so it belongs on the backend that can do it rather than
/// behind a method that throws on half the implementations.
/// </summary>
public interface IRemoteStorage
{
    /// <summary>
    /// Settings for this remote; null when none are configured, so callers treat a null as "no
    /// remote" rather than an error.
    /// </summary>
    Task<RemoteStorageSettings?> GetSettingsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Reachability and configuration check, for reporting a remote's state before any transfer is
    /// attempted.
    /// </summary>
    Task<RemoteStorageCheck> CheckAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Size of one object; null when the key is missing, so a single lookup needs no exception
    /// path.
    /// </summary>
    Task<long?> GetSizeAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stats every key in one call. A missing object comes back as a key absent from the
    /// dictionary rather than as an error.
    /// </summary>
    Task<IReadOnlyDictionary<string, long>> GetSizesAsync(
        IReadOnlyCollection<string> keys, CancellationToken cancellationToken = default);

    /// <summary>Every key under <paramref name="keyPrefix"/> with its size and modification time.</summary>
    Task<IReadOnlyDictionary<string, RemoteObject>> GetSizesUnderAsync(
        string keyPrefix, CancellationToken cancellationToken = default);

    /// <summary>
    /// The key is '/'-separated and relative to the configured root; progress reports bytes sent so
    /// far.
    /// </summary>
    Task UploadFileAsync(
        string key,
        string localPath,
        IProgress<long>? bytesSent = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Progress reports bytes received so far; the key uses the same root-relative form as uploads.
    /// </summary>
    Task DownloadFileAsync(
        string key,
        string localPath,
        IProgress<long>? bytesReceived = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Null when the object is missing, which lets manifest readers tell "not published" apart from
    /// empty text.
    /// </summary>
    Task<string?> ReadTextAsync(string key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes the whole object at the key, the counterpart of ReadTextAsync for small text objects
    /// such as manifests.
    /// </summary>
    Task WriteTextAsync(string key, string content, CancellationToken cancellationToken = default);

    /// <summary>Sorted; empty when nothing's under the prefix.</summary>
    Task<IReadOnlyList<string>> ListKeysAsync(string keyPrefix, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a single object; callers deleting content should go through the sweep, which
    /// re-checks manifest references first.
    /// </summary>
    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}

using System.Buffers;
using System.Text.Json;
using ZalviRel.Core.Storage;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Core.Storage.Transfer;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Storage;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ZalviRel.Storage.Transfer;

/// <summary>
/// The transfer steps a shooting's upload and download share: putting its files up on remote
/// content-addressed storage, fetching and verifying one object, keeping a manifest's paths inside
/// the shooting's folder, and decoding its manifest.
/// </summary>
internal sealed partial class TransferPrimitives
{
    private readonly IRemoteStorage storage;
    private readonly IContentHasher hasher;
    private readonly ILogger logger;

    /// <summary>The serialisation options every shooting manifest is read and written with.</summary>
    internal static readonly JsonSerializerOptions ManifestJson = ShootingManifest.Json;

    /// <summary>
    /// How many files move at once in either direction. Each one is an HTTP request down a shared
    /// connection pool and, on the way up, a hash computed over its bytes, so this supplies the
    /// parallelism a single sequential transfer cannot, without opening a socket per concurrent file.
    /// </summary>
    internal const int TransferConcurrency = 8;

    public TransferPrimitives(IRemoteStorage storage, IContentHasher hasher, ILogger logger)
    {
        this.storage = storage;
        this.hasher = hasher;
        this.logger = logger;
    }

    /// <summary>
    /// Uploads every file the remote store does not yet hold, in parallel. A file whose upload fails is
    /// left out of the manifest as a failure, while the rest continue.
    /// </summary>
    internal async Task<List<ShootingManifestArtefact>> UploadFilesAsync(
        List<(string RelativePath, string Path)> files,
        List<ShootingTransferFailure> failures,
        Lock sync,
        CancellationToken cancellationToken)
    {
        // One options instance serves both the hashing pass and the upload pass, so each is capped
        // at eight concurrent files and both honour the same cancellation token.
        var parallel = new ParallelOptions { MaxDegreeOfParallelism = TransferConcurrency, CancellationToken = cancellationToken };

        // Describing a file means reading it in full to hash it, which for a video of any length is a
        // multi-second stream of its bytes, so the descriptions parallelise as the uploads do.
        var described = new ShootingManifestArtefact[files.Count];
        await Parallel.ForAsync(0, files.Count, parallel, async (index, token) =>
        {
            var (relativePath, path) = files[index];
            try
            {
                described[index] = new ShootingManifestArtefact
                {
                    RelativePath = relativePath,
                    ContentHash = await hasher.ComputeHashAsync(path, cancellationToken: token),
                    SizeBytes = new FileInfo(path).Length,
                };
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The failures list is shared with the other parallel workers and the caller, so
                // every addition takes the caller's lock.
                lock (sync) failures.Add(new ShootingTransferFailure(Path.GetFileName(relativePath), ex.Message));
            }
        });
        // A slot stays null when hashing its file failed, so OfType drops exactly the files
        // already recorded as failures and keeps the rest in their original order.
        var artefacts = described.OfType<ShootingManifestArtefact>().ToList();

        // Keyed by relative path, so two entries with the same relative path would make
        // ToDictionary throw before any upload begins.
        var sourceOf = files.ToDictionary(file => file.RelativePath, file => file.Path, StringComparer.Ordinal);

        // One bulk check of which hashes remote storage already holds, which also yields each held
        // object's length, and one upload of each that it does not: only what is missing crosses the wire.
        IReadOnlyDictionary<string, long> remoteSizes = await storage.GetSizesAsync(
            artefacts.Select(artefact => RemoteStorageDefaults.ObjectKey(artefact.ContentHash)).Distinct(StringComparer.Ordinal).ToList(),
            cancellationToken);

        // A hash's object still has to be put up when no object of that hash is remote, or when the one
        // that is differs in length from the file asking for it; an object of the wrong length is
        // replaced rather than trusted as it stands.
        var toSend = artefacts
            .Where(artefact => !remoteSizes.TryGetValue(RemoteStorageDefaults.ObjectKey(artefact.ContentHash), out long length) || length != artefact.SizeBytes)
            .DistinctBy(artefact => artefact.ContentHash, StringComparer.Ordinal)
            .ToList();
        var unsent = new HashSet<string>(StringComparer.Ordinal);
        await Parallel.ForEachAsync(toSend, parallel, async (artefact, token) =>
        {
            try
            {
                // Only the first artefact of each hash is in toSend, so its file is the one
                // uploaded for every file sharing that content.
                await storage.UploadFileAsync(RemoteStorageDefaults.ObjectKey(artefact.ContentHash), sourceOf[artefact.RelativePath], cancellationToken: token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lock (sync)
                {
                    failures.Add(new ShootingTransferFailure(artefact.RelativePath, ex.Message));
                    // Recording the hash rather than the path lets every file that shares the
                    // failed object be left out, though only the one attempted is listed as a
                    // failure.
                    unsent.Add(artefact.ContentHash);
                }
            }
        });

        // Files whose hash was uploaded, or was already remote, go into the manifest. A hash whose
        // upload failed names nothing that can be downloaded, so its files are left out, the way each
        // failed file is.
        return unsent.Count == 0 ? artefacts : artefacts.Where(artefact => !unsent.Contains(artefact.ContentHash)).ToList();
    }

    /// <summary>
    /// Fetches one object from remote storage into a partial local file and confirms the bytes that
    /// arrived hash to the key they are named under, removing the partial file when they do not.
    /// </summary>
    internal async Task FetchVerifiedAsync(string contentHash, string partialPath, string subject, IProgress<long>? progress = null, Action? verifying = null, CancellationToken cancellationToken = default)
    {
        try
        {
            await storage.DownloadFileAsync(RemoteStorageDefaults.ObjectKey(contentHash), partialPath, progress, cancellationToken);
            // Called only once the download has finished, so a caller can show the switch from
            // transferring to hashing; a null callback is allowed.
            verifying?.Invoke();

            string actual = await hasher.ComputeHashAsync(partialPath, cancellationToken: cancellationToken);
            // The hash is recomputed over the bytes on disk after the download, so a truncated or
            // altered object fails here rather than being moved into place under a name it does
            // not match.
            if (actual != contentHash)
                throw new IOException($"Verification failed for {subject}: the downloaded file does not match its content hash.");
        }
        catch
        {
            // Any failure, cancellation included, removes the partial file before rethrowing, so a
            // half-written download never lingers to be mistaken for a finished one.
            FileCleanup.TryDelete(partialPath);
            throw;
        }
    }

    /// <summary>
    /// Whether <paramref name="relativePath"/> names a file strictly inside its shooting's folder.
    /// </summary>
    /// <remarks>
    /// The manifest is remote content, and one naming a file outside the folder is a manifest to
    /// refuse outright rather than writing past the folder.
    /// </remarks>
    /// <exception cref="InvalidOperationException">Thrown when the path escapes its folder.</exception>
    internal static void EnsureInsideShootingFolder(Guid shootingId, string relativePath)
    {
        // Both separators are split on so a ".." segment is caught whichever way the manifest
        // writes it; an empty or whitespace-only path, or a rooted one, is refused as well.
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath) || relativePath.Split('/', '\\').Any(segment => segment == ".."))
            throw new InvalidOperationException($"The manifest for shooting '{shootingId}' names '{relativePath}', which is not a path inside the shooting's folder.");
    }

    /// <summary>
    /// Reads a manifest from <paramref name="key"/>, or <c>null</c> when there is none to read:
    /// absent, unreadable, or in a shape a later version of the application wrote.
    /// </summary>
    internal async Task<ShootingManifest> TryReadManifestAsync(string key, CancellationToken cancellationToken)
    {
        try
        {
            var json = await storage.ReadTextAsync(key, cancellationToken);
            if (json is null)
                return null;

            var manifest = JsonSerializer.Deserialize<ShootingManifest>(json, ManifestJson);
            // A null manifest or one with a Version above 1 yields null, the same as an absent
            // one; Version 0 and 1 are both accepted.
            return manifest?.Version <= 1 ? manifest : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // Only JSON and IO errors are logged and swallowed; anything else, cancellation
            // included, reaches the caller.
            LogManifestUnreadable(key, ex);
            return null;
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Skipping unreadable manifest {Key}.")]
    private partial void LogManifestUnreadable(string key, Exception exception);
}

using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalviRel.Core.Analysis;
using ZalviRel.Core.Storage;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Analysis.Models;

/// <summary>
/// Publishes the model registry and serves its model files, checked against what the registry
/// states of them.
/// </summary>
/// <remarks>
/// <para>
/// Two items are published: the <b>manifest</b> (JSON) describing image- and object-analysis
/// architectures with labels and versions, and <b>model files</b> whose SHA-256 matches the hash
/// the manifest states. Every failure degrades: without a manifest the app starts with models
/// disabled this session and logs why; a file that fails its hash is discarded and the next
/// request fetches it afresh. Nothing retries inside a call, nothing surfaces as an error dialog.
/// </para>
/// <para>
/// Cached files live in the machine-local application-data directory under
/// <c>models/</c>: shared per user, unencrypted, and never under the synchronized settings
/// directory.
/// </para>
/// </remarks>
/// <param name="http">The HTTP client used for both items.</param>
/// <param name="options">Where items live and what version this app is.</param>
/// <param name="logger">Where degradation is written, rarely.</param>
public sealed partial class ModelStore(HttpClient http, ModelStoreOptions options, ILogger<ModelStore> logger)
    : IDisposable
{
    /// <summary>
    /// Web defaults match camelCase JSON names case-insensitively, and enums are read from their
    /// names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// One transfer per content, however many callers want it: several models may name the
    /// same file. A failed transfer is forgotten, so the next caller
    /// retries instead of receiving the same failure.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<string>> _downloads = new(StringComparer.Ordinal);

    private ModelManifest? _manifest;
    private readonly SemaphoreSlim _manifestLock = new(1, 1);

    /// <summary>The manifest, fetched and parsed once; unusable entries already filtered out.</summary>
    /// <remarks>
    /// A failed fetch is cached too: the manifest is not consulted again this session.
    /// </remarks>
    public async Task<ModelManifest> GetManifestAsync(CancellationToken cancellationToken = default)
    {
        // This check runs without the lock, so once the manifest is set, readers never wait on it.
        if (_manifest is not null)
        {
            return _manifest;
        }

        await _manifestLock.WaitAsync(cancellationToken);
        try
        {
            // The fetch never fails apart from cancellation, because FetchManifestAsync returns
            // the empty manifest on error. A cancelled fetch leaves the field unset, so the next
            // call tries again.
            return _manifest ??= await FetchManifestAsync(cancellationToken);
        }
        finally
        {
            _manifestLock.Release();
        }
    }

    /// <summary>
    /// The newest published model answering to the task, or <c>null</c> while none is published.
    /// </summary>
    /// <remarks>
    /// Newest is the highest version, compared by its numeric parts; versions that do not parse
    /// rank below those that do and are compared as strings, ordinally and ignoring case.
    /// </remarks>
    public async Task<ModelDescriptor?> GetModelAsync(
        ModelTask task, CancellationToken cancellationToken = default) =>
        (await GetManifestAsync(cancellationToken))
        .Models
        .Where(model => model.Task == task)
        .OrderByDescending(model => ParseVersion(model.Version))
        .ThenByDescending(model => model.Version, StringComparer.OrdinalIgnoreCase)
        .FirstOrDefault();

    private static Version? ParseVersion(string? value) =>
        Version.TryParse(value, out var parsed) ? parsed : null;

    /// <summary>
    /// The local path of a model file, downloaded under its own hash as its name.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A cached file at that path is served without a request. Anything fetched is indistinguishable
    /// from the cache afterwards, which is the point: the first analysis pays for the
    /// download and every later one does not.
    /// </para>
    /// <para>
    /// Concurrent requests for one file share one transfer, so models naming the same file do
    /// not download it side by side.
    /// </para>
    /// </remarks>
    public Task<string> GetFileAsync(ModelFile file, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(file);

        // The transfer is keyed by hash, so models naming the same content share one task. It runs
        // under the token of whoever started it, and if that caller cancels, every sharer sees the
        // cancellation.
        var download = _downloads.GetOrAdd(file.Sha256, _ => EnsureFileAsync(file, cancellationToken));
        // Every caller awaits through this wrapper, so whichever of them observes the failure
        // removes the entry.
        return ForgetIfItFailsAsync(file.Sha256, download);
    }

    private async Task<string> ForgetIfItFailsAsync(string hash, Task<string> download)
    {
        try
        {
            return await download;
        }
        catch
        {
            // Only the entry that failed: the transfer may have been replaced already.
            _downloads.TryRemove(new(hash, download));
            throw;
        }
    }

    private async Task<ModelManifest> FetchManifestAsync(CancellationToken cancellationToken)
    {
        try
        {
            var document = await http.GetStringAsync(options.ManifestUrl, cancellationToken);
            // A JSON "null" document deserializes to null and is treated as an empty manifest.
            var manifest = JsonSerializer.Deserialize<ModelManifest>(document, Json) ?? ModelManifest.Empty;
            var usable = manifest.Models.Where(IsUsable).ToList();
            if (usable.Count < manifest.Models.Count)
            {
                LogUnusableModelsIgnored(manifest.Models.Count - usable.Count);
            }

            return new(usable);
        }
        // Any failure is a missing manifest: analysis does without models this session and the
        // next one asks again, when the network or the release has changed.
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            LogManifestUnreadable(options.ManifestUrl, exception);
            return ModelManifest.Empty;
        }
    }

    /// <summary>
    /// Whether this build can run the model: a task it knows, from an app version not newer than
    /// its own. A model this check rejects must be invisible to selection, so the app falls back
    /// to one it can run rather than failing.
    /// </summary>
    private bool IsUsable(ModelDescriptor model)
    {
        // An enum value this build does not define, such as a number it has never seen, makes the
        // model unusable.
        if (!Enum.IsDefined(model.Task))
        {
            return false;
        }

        return model.MinAppVersion is not { } required
            || (Version.TryParse(required, out var floor)
                && Version.TryParse(options.AppVersion, out var current)
                && current >= floor);
    }

    private async Task<string> EnsureFileAsync(ModelFile file, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(options.CacheDirectory);
        // The hash is used as the file name, so a cached file that exists is trusted without
        // rehashing.
        var path = Path.Combine(options.CacheDirectory, $"{file.Sha256}.bin");
        if (File.Exists(path))
        {
            return path;
        }

        // Relative file URLs resolve against the manifest address; absolute ones replace it.
        var url = new Uri(new Uri(options.ManifestUrl), file.Url);
        LogDownloadingFile(url, file.SizeBytes);
        // Unique per attempt: even if two transfers ever race, neither sees the other's bytes.
        var partialPath = $"{path}.{Guid.NewGuid():N}.part";
        try
        {
            await using (var response = await http.GetStreamAsync(url, cancellationToken))
            await using (var target = File.Create(partialPath))
            {
                await response.CopyToAsync(target, cancellationToken);
            }

            // The download is hashed only after the streams above are closed, so every byte is
            // counted.
            var actual = await ComputeSha256Async(partialPath, cancellationToken);
            // The manifest hash may be written in either case, since ComputeSha256Async returns
            // lowercase.
            if (!string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Model file from '{url}' hashes to {actual}, but the manifest states {file.Sha256}.");
            }

            // A complete, verified file appears at its final path in one move, so a half-written
            // file is never served.
            File.Move(partialPath, path, overwrite: true);
            return path;
        }
        catch
        {
            // Any failure, cancellation included, removes the partial file and leaves the cache
            // path untouched.
            FileCleanup.TryDelete(partialPath);
            throw;
        }
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var digest = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(digest).ToLower(CultureInfo.InvariantCulture);
    }

    /// <inheritdoc cref="IDisposable.Dispose" />
    public void Dispose() => _manifestLock.Dispose();

    [LoggerMessage(Level = LogLevel.Information, Message = "Ignoring {Count} model(s) this build cannot run.")]
    private partial void LogUnusableModelsIgnored(int count);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not read the model manifest from {Url}.")]
    private partial void LogManifestUnreadable(string url, Exception exception);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Downloading model file from {Url} ({SizeBytes} bytes).")]
    private partial void LogDownloadingFile(Uri url, long sizeBytes);
}

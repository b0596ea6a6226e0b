using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Materials;
using ZalviRel.Core.Editing.Resolve;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Materials;
using ZalviRel.Core.Models.Materials;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace ZalviRel.Editors.Materials;


// maintains this device's copy of the resource pool: every file the database names
// arrives, and is checked against its own address, a damaged transfer does not
// survive. The pass is paced on an interval; and where a catalog pass and the addition
// of a resource can meet, a gate keeps them in turn: table and folder do not answer
// each other.
[System.Diagnostics.CodeAnalysis.SuppressMessage("Major Code Smell", "S1192:String literals should not be duplicated", Justification = "...")]
[SuppressMessage("Major Code Smell", "S107:Methods should not have too many parameters", Justification = "...")]
public sealed partial class MaterialLibrary(
    IServiceScopeFactory scopes,
    ICatalogNotifier notifier,
    TimeProvider time,
    ILogger<MaterialLibrary> logger,
    string folder,
    string lutRoot,
    UserFonts fonts,
    Func<bool> isResolveRunning) : IMaterialLibrary, IDisposable
{
    // the pause a feed takes between its passes; its initial pass runs at once
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    // the extension a file carries while it is still arriving; it is moved to its own
    // name only once complete, and a pass removes any left behind
    private const string PartialSuffix = ".download";

    // the copy's inventory and the table are what keep the library in step with
    // the resource pool; the two are read together or not at all, so neither one
    // of them ever turns up on its own
    private readonly SemaphoreSlim
        _gate = new(1, 1);

    // stops the passes once the library is disposed
    private readonly CancellationTokenSource
        _stop = new();

    // guards the two places on hand where the copy's paths are read and where the ids
    // stand that have arrived; the paths by the kind, the ids as a set
    private readonly Lock
        _lock = new();

    /// <summary>
    /// This map is replaced whole at the end of each pass and never changed in place.
    /// </summary>
    private Dictionary<MaterialKind, IReadOnlyList<string>> _localPaths = new();

    private HashSet<Guid> _local = new();

    // the copy's folder
    public string Folder => folder;

    // the present copy of one kind
    public IReadOnlyList<string> LocalPaths(MaterialKind kind)
    {
        // An unknown kind, or one with no pass yet, yields an empty list.
        using (_lock.EnterScope()) return _localPaths.GetValueOrDefault(kind) ?? [];
    }

    // whether this one is at hand on this device; a copy that is not part of the
    // database yet, on the drive, is not one
    public bool IsLocal(Material material)
    {
        ArgumentNullException.ThrowIfNull(material);
        using (_lock.EnterScope()) return _local.Contains(material.Id);
    }

    // adds files as resources of one kind: each is checked, uploaded to the cloud and
    // kept in the library's folder; a pass follows once any was added or restored
    public async Task<IReadOnlyList<MaterialAddResult>> AddAsync(
        MaterialKind kind,
        IReadOnlyList<string> sourcePaths,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourcePaths);
        using var scope = scopes.CreateScope();
        var services = scope.ServiceProvider;
        var storage = services.GetRequiredService<IRemoteStorage>();
        // The cloud setting is read once for the whole batch. When it is off, every accepted path
        // is answered NoCloud and nothing is hashed or stored.
        var cloud = (await storage.GetSettingsAsync(cancellationToken)).IsConfigured;
        var results = new List<MaterialAddResult>();
        foreach (var path in sourcePaths)
            if (!MaterialDefaults.Accepts(kind, path))
            {
                results.Add(new MaterialAddResult(path, MaterialAddStatus.WrongKind, null));
            }
            else if (!cloud)
            {
                results.Add(new MaterialAddResult(path, MaterialAddStatus.NoCloud, null));
            }
            else
            {
                try
                {
                    results.Add(await AddOneAsync(kind, path, services, storage, cancellationToken));
                }
                catch (Exception exception) when (exception
                    is IOException or HttpRequestException or UnauthorizedAccessException)
                {
                    LogAddFailed(logger, path, exception);
                    results.Add(new MaterialAddResult(path, MaterialAddStatus.Failed, null));
                }
            }

        // Only Added or Restored changes what a pass would fetch, so AlreadyThere, Failed and
        // the refusals start no pass.
        if (results.Exists(result => result.Status is MaterialAddStatus.Added
            or MaterialAddStatus.Restored)) RequestSync();
        return results;
    }

    private async Task<MaterialAddResult> AddOneAsync(
        MaterialKind kind,
        string path,
        IServiceProvider services,
        IRemoteStorage storage,
        CancellationToken cancellationToken)
    {
        var materials = services.GetRequiredService<IMaterialRepository>();
        var hash = await services.GetRequiredService<IContentHasher>()
            .ComputeHashAsync(path, cancellationToken: cancellationToken);
        var existing = await materials.GetByHashAsync(kind, hash, cancellationToken);
        // one this library holds and has set aside: the same content is the original back
        if (existing is { TrashedAt: not null })
        {
            await materials.RestoreAsync(existing.Id, cancellationToken);
            // This mirrors the restore on the returned object, so callers see it as no longer
            // trashed.
            existing.TrashedAt = null;
            return new MaterialAddResult(path, MaterialAddStatus.Restored, existing);
        }

        if (existing is not null) return
            new MaterialAddResult(path, MaterialAddStatus.AlreadyThere, existing);
        // The object's address is derived from the content hash, so identical files share one
        // cloud object.
        var key = RemoteStorageDefaults.ObjectKey(hash);
        // The object key comes from the hash alone, so content already in the cloud is not
        // uploaded again. A null size is taken as "not there".
        if (await storage.GetSizeAsync(key, cancellationToken) is null)
            await storage.UploadFileAsync(key, path, cancellationToken: cancellationToken);
        var stored = await materials.AddAsync(new Material
        {
            Id = Guid.CreateVersion7(),
            Kind = kind,
            FileName = LibraryPathBuilder.SanitizeSegment(Path.GetFileName(path)),
            ContentHash = hash,
            SizeBytes = new FileInfo(path).Length,
            AddedAt = time.GetUtcNow().UtcDateTime,
        }, cancellationToken);
        // The catalog entry is stored before the local copy is made. If the copy throws, the entry
        // still stands, and a later pass downloads the file from the cloud.
        await KeepCopyAsync(path, stored, cancellationToken);
        return new MaterialAddResult(path, MaterialAddStatus.Added, stored);
    }

    // places an added file in the library's folder under its entry's name and records
    // its hash, so the next pass takes the copy as current
    private async Task KeepCopyAsync(
        string source,
        Material stored,
        CancellationToken cancellationToken)
    {
        // KeepCopyAsync reads, changes and writes the state file. Holding the gate keeps that from
        // interleaving with a pass, which writes the same file at its end and would otherwise drop
        // this record.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var relative = RelativePath(stored);
            var path = Path.Combine(folder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The file is written under the partial name and only then moved to its real name. A
            // copy broken off midway never carries a name the catalog wants, and the next pass's
            // RemoveUnwanted deletes the leftover because no entry names it.
            File.Copy(source, path + PartialSuffix, overwrite: true);
            File.Move(path + PartialSuffix, path, overwrite: true);
            var state = ReadState();
            state[relative] = stored.ContentHash;
            WriteState(state);
        }
        finally
        {
            _gate.Release();
        }
    }

    // where a material's file sits, below the library's folder: its kind's, then its name
    internal static string RelativePath(Material material) =>
        Path.Combine(MaterialDefaults.KindFolder(material.Kind), material.FileName);

    public void Start()
    {
        notifier.Changed += OnCatalogChanged;
        _ = RunAsync(_stop.Token);
    }

    public void Dispose()
    {
        // Unsubscribing first means no new pass is requested while the token is being cancelled.
        notifier.Changed -= OnCatalogChanged;
        _stop.Cancel();
        _stop.Dispose();
        _gate.Dispose();
    }
    // a pass that failed is reported and the next one follows, and the loop of passes
    // is not broken for it
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "A pass over the resources failed; the next one follows on schedule.")]
    private static partial void LogPassFailed(ILogger logger, Exception exception);

    // the catalog could not be listed at all: nothing is kept in step and nothing is cut,
    // since no answer on what should be here is no answer on what may go
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "The catalog did not list the resources ({StatusCode}); nothing was kept in step.")]
    private static partial void LogCatalogUnavailable(
        ILogger logger, HttpStatusCode? statusCode, Exception exception);

    // its name is not one the folder would be given; such an entry is none the pass
    // writes at all
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Resource '{FileName}' has a name this device does not write; skipped.")]
    private static partial void LogUnsafeName(ILogger logger, string fileName);

    // the cloud served other content under the address: kept out of the library, a good
    // copy at the next pass
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Resource '{FileName}' arrived with other content ({Hash}); discarded.")]
    private static partial void LogWrongContent(ILogger logger, string fileName, string hash);

    // a download could not be made: the attempt is repeated at the next pass
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Resource '{FileName}' could not be fetched; tried again on the next pass.")]
    private static partial void LogDownloadFailed(ILogger logger, string fileName, Exception exception);

    // a pass could not take a file away: each pass tries again
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "'{Path}' could not be removed from the resources; tried again on the next pass.")]
    private static partial void LogRemoveFailed(ILogger logger, string path, Exception exception);

    // a resource could not be given its copy
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "'{Path}' could not be added as a resource.")]
    private static partial void LogAddFailed(ILogger logger, string path, Exception exception);

    // nothing in the copy that resolve's luts folder cannot be made to carry: the
    // library itself is the store, the desktop does not need it to be told
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "The LUTs could not be placed in Resolve's LUT folder '{LutRoot}'.")]
    private static partial void LogLutsNotPlaced(ILogger logger, string lutRoot, Exception exception);

    // a refusal reads as it is given
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "DaVinci Resolve was not told about new LUTs or fonts ({Status}): {Message}")]
    private static partial void LogResolveNotTold(
        ILogger logger, BridgeStatus status, string message);

    // the wake-up signal: set while a pass is requested and has not yet begun, so
    // several requests before it share the one pass
    private int _syncRequested;

    // a change to the catalog's resources asks for one pass more, without waiting the
    // interval out
    private void OnCatalogChanged(CatalogArea area)
    {
        if (area == CatalogArea.Materials) RequestSync();
    }

    // at most one pass reserved per wake-up: several can be raised before their pass reads,
    // so the later reservation is the losing one
    private void RequestSync()
    {
        // Exchange returns the previous flag, so only the first request since the last pass began
        // starts a task. Later requests find 1 and ride along. A request that lands while a pass
        // runs starts a new task, which waits at the gate and runs once that pass has finished.
        if (Interlocked.Exchange(ref _syncRequested, 1) == 0) _ = SyncQuietlyAsync(_stop.Token);
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // The first pass runs at once. The timer's first tick comes one Interval later.
        await SyncQuietlyAsync(cancellationToken);
        using var timer = new PeriodicTimer(Interval, time);
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            await SyncQuietlyAsync(cancellationToken);
    }

    private async Task SyncQuietlyAsync(CancellationToken cancellationToken)
    {
        try
        {
            await SyncAsync(cancellationToken);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            LogPassFailed(logger, exception);
        }
    }

    public async Task SyncAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // the request is the one this pass answers, reserved before its reading began
            Interlocked.Exchange(ref _syncRequested, 0);
            await SyncOnceAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task SyncOnceAsync(CancellationToken cancellationToken)
    {
        using var scope = scopes.CreateScope();
        var services = scope.ServiceProvider;
        // the catalog first, then the copy: it is kept as the catalog stands, so a change
        // that lands while the folder's checking is under way is taken at the next
        // pass only
        IReadOnlyList<Material> all;
        try
        {
            all = await services.GetRequiredService<IMaterialRepository>()
                .GetAllAsync(cancellationToken: cancellationToken);
        }
        catch (HttpRequestException exception)
        {
            // The pass returns before anything is removed or written. An unlisted catalog must not
            // read as an empty one, which would delete every copy.
            LogCatalogUnavailable(logger, exception.StatusCode, exception);
            return;
        }

        // which the library's folder is read against: the database at the copy's folder;
        // a name this device does not write is a file the folder could not be given, so
        // such an entry is none: not named in the folder's inventory
        var wanted = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        foreach (var material in all)
            if (LibraryPathBuilder.SanitizeSegment(material.FileName) != material.FileName)
                LogUnsafeName(logger, material.FileName);
            else wanted[RelativePath(material)] = material;
        var state = ReadState();
        var storage = services.GetRequiredService<IRemoteStorage>();
        var hasher = services.GetRequiredService<IContentHasher>();
        var cloud = (await storage.GetSettingsAsync(cancellationToken)).IsConfigured;
        var present = new HashSet<Guid>();
        foreach (var (relative, material) in wanted)
        {
            // The || short-circuits, so a download happens only when the copy is not current and
            // the cloud is configured. Without the cloud, a missing file simply stays missing.
            var kept = await IsCurrentAsync(relative, material.ContentHash, state, hasher, cancellationToken)
                || (cloud && await DownloadAsync(
                    relative, material, state, storage, hasher, cancellationToken));
            if (kept) present.Add(material.Id);
        }

        // This runs after every wanted entry was checked, and it touches only top-level files of
        // the kind folders. The state file in the root folder is never enumerated, and leftover
        // partial files are deleted here.
        RemoveUnwanted(wanted, state);
        // State is written even when some downloads failed. Missing files have already been
        // dropped from it, so the next pass rehashes or refetches them.
        WriteState(state);
        // the validated state, and not the files as they lie there now: a file left behind
        // by a removal that could not be made is not thereby valid for anyone
        var localPaths = MaterialDefaults.Kinds.ToDictionary(
            kind => kind,
            kind => PathsOf(kind, wanted, present));
        // Both references are swapped under the lock and never changed afterwards. Readers see the
        // old pair or the new pair, never a mix.
        using (_lock.EnterScope())
        {
            _localPaths = localPaths;
            _local = present;
        }

        // the desktop is told only when its running ones would be shown different:
        // the lut reaches resolve's own folder here, the library stays the store
        await ProvideAsync(localPaths, services, cancellationToken);
    }

    // the copy's desktop-facing side: the library keeps the store; the LUTs are mirrored
    // into resolve's folder, the fonts are kept in step, and the running one is told only
    // when either changed; a failure to place the LUTs is reported and passed
    private async Task ProvideAsync(
        Dictionary<MaterialKind, IReadOnlyList<string>> localPaths,
        IServiceProvider services,
        CancellationToken cancellationToken)
    {
        var luts = false;
        try
        {
            luts = LutFolder.Mirror(
                Path.Combine(folder, MaterialDefaults.KindFolder(MaterialKind.Lut)), lutRoot);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogLutsNotPlaced(logger, lutRoot, exception);
        }

        // The indexer expects MaterialDefaults.Kinds to contain Font. Otherwise it throws and the
        // whole pass is logged as failed.
        var fontsChanged = fonts.Sync(localPaths[MaterialKind.Font]);
        // Resolve is called only when something changed and it is running. A pass that changes
        // nothing makes no call to it.
        if ((luts || fontsChanged.Count > 0) && isResolveRunning())
        {
            var result = await services.GetRequiredService<IDaVinciResolveBridge>()
                .RefreshMaterialsAsync(fontsChanged, cancellationToken);
            if (result.Status != BridgeStatus.Ok)
                LogResolveNotTold(logger, result.Status, result.Message);
        }
    }

    // one kind's paths on hand, in ordinal order
    private IReadOnlyList<string> PathsOf(
        MaterialKind kind,
        Dictionary<string, Material> wanted,
        HashSet<Guid> present) =>
        [.. wanted
            .Where(entry => entry.Value.Kind == kind && present.Contains(entry.Value.Id))
            .Select(entry => Path.Combine(folder, entry.Key))
            .Order(StringComparer.Ordinal)];

    // the copy is served as is when its recorded hash is the material's; a file without
    // a record is hashed once and recorded; one missing is dropped from the record
    private async Task<bool> IsCurrentAsync(
        string relative,
        string contentHash,
        Dictionary<string, string> state,
        IContentHasher hasher,
        CancellationToken cancellationToken)
    {
        var path = Path.Combine(folder, relative);
        // A missing file loses its record, so a file that reappears later is hashed afresh rather
        // than matched against a stale hash.
        if (!File.Exists(path))
        {
            state.Remove(relative);
            return false;
        }

        // A file is hashed only when no record exists. While a record stands, the file is not
        // hashed again on later passes.
        if (!state.TryGetValue(relative, out var recorded))
        {
            recorded = await hasher.ComputeHashAsync(path, cancellationToken: cancellationToken);
            state[relative] = recorded;
        }

        return string.Equals(recorded, contentHash, StringComparison.Ordinal);
    }

    // one fetch to the inventory's name, whose content is checked before it is served;
    // content the cloud serves under the material's address but which is not it is
    // discarded, and tried again at the next pass
    private async Task<bool> DownloadAsync(
        string relative,
        Material material,
        Dictionary<string, string> state,
        IRemoteStorage storage,
        IContentHasher hasher,
        CancellationToken cancellationToken)
    {
        var path = Path.Combine(folder, relative);
        var partial = path + PartialSuffix;
        try
        {
            await storage.DownloadFileAsync(
                RemoteStorageDefaults.ObjectKey(material.ContentHash),
                partial,
                cancellationToken: cancellationToken);
            var hash = await hasher.ComputeHashAsync(partial, cancellationToken: cancellationToken);
            if (!string.Equals(hash, material.ContentHash, StringComparison.Ordinal))
            {
                LogWrongContent(logger, material.FileName, hash);
                // Content that does not match is never moved to the real name. The partial file is
                // deleted and the next pass fetches again.
                File.Delete(partial);
                return false;
            }

            // The move overwrites any file at the real name, since that copy already failed the
            // current check.
            File.Move(partial, path, overwrite: true);
            state[relative] = hash;
            return true;
        }
        catch (Exception exception) when (exception
            is IOException or HttpRequestException or UnauthorizedAccessException)
        {
            LogDownloadFailed(logger, material.FileName, exception);
            // File.Delete does not throw when the partial file was never created. An IOException
            // from the delete itself would leave this method and fail the pass.
            File.Delete(partial);
            return false;
        }
    }

    // removes the files in the kinds' folders that no resource names now
    private void RemoveUnwanted(Dictionary<string, Material> wanted, Dictionary<string, string> state)
    {
        foreach (var kind in MaterialDefaults.Kinds)
        {
            var kindDir = Path.Combine(folder, MaterialDefaults.KindFolder(kind));
            if (!Directory.Exists(kindDir)) continue;
            // The listing is materialized first because files are deleted while it is walked.
            foreach (var path in Directory.EnumerateFiles(kindDir).ToList())
            {
                // This gives the same separator form as RelativePath's Path.Combine, so the lookup
                // in wanted matches.
                var relative = Path.GetRelativePath(folder, path);
                if (wanted.ContainsKey(relative)) continue;
                try
                {
                    File.Delete(path);
                    // The record is dropped only once the delete succeeded. A file that stays
                    // behind keeps its record until a later pass removes it.
                    state.Remove(relative);
                }
                catch (Exception exception) when (exception
                    is IOException or UnauthorizedAccessException)
                {
                    LogRemoveFailed(logger, path, exception);
                }
            }
        }
    }

    private const string StateFileName = "state.json";

    // no state, or none that holds together: every copy is hashed anew rather than
    // trusting a file no record was left for
    private Dictionary<string, string> ReadState()
    {
        var path = Path.Combine(folder, StateFileName);
        try
        {
            // A null result counts as empty. The copy re-keys the map with the case-insensitive
            // comparer that deserialization does not set.
            return File.Exists(path)
                ? new Dictionary<string, string>(
                    JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? [],
                    StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void WriteState(Dictionary<string, string> state)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(
            Path.Combine(folder, StateFileName), JsonSerializer.Serialize(state));
    }
}

/*
 * Finds stored objects that nothing in the catalog refers to, and either reports or deletes them.
 * SurveyAsync lists the storage's objects with their sizes and builds a set of claimed keys from
 * asset hashes, upload item ids, materials and the manifests of known shootings; manifests of
 * shootings the repository does not know are collected as orphans themselves. SweepAsync treats
 * unclaimed objects under objects/ or inbox/, plus those manifests, as orphans, while
 * DeletePurgedAsync deletes only the objects for a given list of hashes. Both leave alone anything
 * modified within MinimumAge, and neither deletes when a known shooting's manifest could not be
 * read.
 */
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Core.Storage.Transfer;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Storage;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace ZalviRel.Storage.Remote;

public sealed partial class OrphanedObjectSweep : IOrphanedObjectSweep
{
    private readonly IRemoteStorage _storage;
    private readonly IAssetHashRepository _assets;
    private readonly IShootingRepository _shootings;
    private readonly IUploadRepository _uploads;
    private readonly IMaterialRepository _materials;
    private readonly ILogger<OrphanedObjectSweep> _logger;
    private readonly string _prefix;

    public OrphanedObjectSweep(IRemoteStorage storage, IAssetHashRepository assets,
        IShootingRepository shootings, IUploadRepository uploads, IMaterialRepository materials,
        ILogger<OrphanedObjectSweep> logger, Guid? catalogId = null)
    {
        this._storage = storage;
        this._assets = assets;
        this._shootings = shootings;
        this._uploads = uploads;
        this._materials = materials;
        this._logger = logger;
        // Without a catalog id the prefix is empty and Relative returns keys unchanged; claimed
        // keys are built without any prefix, so stored keys are always compared through Relative.
        this._prefix = catalogId.HasValue ? StorageKeys.PrefixFor(catalogId.Value) : string.Empty;
    }

    /// <summary>
    /// Only S3RemoteStorage counts as supported; neither sweep method checks this flag itself.
    /// </summary>
    public bool IsSupported => this._storage is S3RemoteStorage;

    /// <inheritdoc />
    public async Task<OrphanedObjectSweepResult> SweepAsync(bool apply, CancellationToken cancellationToken = default)
    {
        var survey = await this.SurveyAsync(cancellationToken);
        // Cut-off for deletion: an object qualifies only if last modified at or before this
        // instant. Run at noon, an object written at 11:00 the previous day qualifies, one written
        // at 13:00 does not.
        var youngest = DateTimeOffset.UtcNow - MinimumAge;
        // Orphans are unclaimed keys under objects/ or inbox/ plus manifests of unknown shootings,
        // then filtered by age.
        var orphans = (from entry in survey.Present
                       where this.IsCandidate(entry.Key) && !survey.Claimed.Contains(this.Relative(entry.Key))
                       select entry).Concat(survey.OrphanManifests)
                      .Where(entry => entry.Value.LastModified <= youngest).ToList();
        // Bytes are totalled even when nothing is deleted, so a report-only run shows what a real
        // run would free.
        var bytes = orphans.Sum(entry => entry.Value.SizeBytes);
        var deleted = 0;
        var failed = 0;
        // An incomplete survey turns an applying run into a report: deleted and failed stay zero.
        if (apply && survey.Complete)
        {
            foreach (var orphan in orphans)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    await this._storage.DeleteAsync(orphan.Key, cancellationToken);
                    deleted++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    this.LogDeleteFailed(orphan.Key, ex);
                    failed++;
                }
            }
        }

        this.LogSwept(apply, survey.Present.Count, orphans.Count, deleted, failed);
        return new OrphanedObjectSweepResult(apply, survey.Present.Count, orphans.Count, bytes, deleted, failed);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyCollection<string>> DeletePurgedAsync(
        IReadOnlyCollection<string> contentHashes, CancellationToken cancellationToken = default)
    {
        // Empty input or unconfigured storage returns no hashes without listing the storage.
        if (contentHashes.Count == 0 || !(await this._storage.GetSettingsAsync(cancellationToken)).IsConfigured)
        {
            return Array.Empty<string>();
        }

        var survey = await this.SurveyAsync(cancellationToken);
        if (!survey.Complete)
        {
            this.LogPurgedObjectsWait(contentHashes.Count);
            return Array.Empty<string>();
        }

        var youngest = DateTimeOffset.UtcNow - MinimumAge;
        // With a prefix, a prefixed and an unprefixed stored key map to the same relative key, so
        // the lookup groups every copy under it; a missing key yields an empty group.
        var byKey = survey.Present.ToLookup(entry => this.Relative(entry.Key), StringComparer.Ordinal);
        var gone = new List<string>();
        // Hashes that are again present in the asset repository are treated as revived and kept.
        var existing = await this._assets.GetExistingHashesAsync(contentHashes, cancellationToken);
        var revived = existing.ToHashSet(StringComparer.Ordinal);
        foreach (var hash in contentHashes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var key = RemoteStorageDefaults.ObjectKey(hash);
            if (!survey.Claimed.Contains(key) && !revived.Contains(hash))
            {
                var copies = byKey[key].ToList();
                // If any copy is newer than the cut-off, nothing is deleted and the hash stays
                // owed for a later pass. A hash with no stored copies passes this test and, with
                // nothing to delete, is reported gone.
                if (!copies.Any(entry => entry.Value.LastModified > youngest))
                {
                    var failed = false;
                    foreach (var copy in copies)
                    {
                        try
                        {
                            await this._storage.DeleteAsync(copy.Key, cancellationToken);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            this.LogDeleteFailed(copy.Key, ex);
                            failed = true;
                        }
                    }

                    // A hash is reported gone only when every copy was deleted; one failed copy
                    // keeps it owed.
                    if (!failed)
                    {
                        gone.Add(hash);
                    }
                }
            }
        }

        this.LogPurgedObjects(contentHashes.Count, gone.Count);
        return gone;
    }

    private async Task<BucketSurvey> SurveyAsync(CancellationToken cancellationToken)
    {
        // Present is keyed by the full stored key, including any prefix.
        var present = await this._storage.GetSizesUnderAsync(string.Empty, cancellationToken);
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var contentHash in await this._assets.GetAllContentHashesAsync(cancellationToken))
            claimed.Add(RemoteStorageDefaults.ObjectKey(contentHash));

        foreach (var itemId in await this._uploads.GetAllItemIdsAsync(cancellationToken))
            claimed.Add(UploadKeys.ObjectKey(itemId));

        foreach (var material in await this._materials.GetAllAsync(true, cancellationToken))
            claimed.Add(RemoteStorageDefaults.ObjectKey(material.ContentHash));

        var known = await this._shootings.GetAllIdsAsync(cancellationToken);
        var manifests = new Dictionary<string, RemoteObject>(StringComparer.Ordinal);
        var complete = true;
        foreach (var entry in present)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var rel = this.Relative(entry.Key);
            // Only keys that start with shootings and end with manifest.json are inspected; any
            // other key is neither claimed here nor collected as a manifest.
            if (rel == null || !rel.StartsWith("shootings", StringComparison.Ordinal) || !rel.EndsWith("manifest.json", StringComparison.Ordinal))
            {
                continue;
            }

            // A manifest whose key yields a shooting id the repository knows contributes its
            // claims; one with no parsable id or an unknown id falls through to the orphan
            // manifests.
            if (RemoteStorageDefaults.ParseShootingIdFromManifestKey(rel) is Guid shootingId && known.Contains(shootingId))
            {
                var manifest = await this.ReadManifestAsync(entry.Key, cancellationToken);
                if (manifest == null)
                {
                    this.LogUnreadableManifest(entry.Key);
                    // Marks the survey incomplete. SweepAsync then only reports, and
                    // DeletePurgedAsync refuses to delete.
                    complete = false;
                    continue;
                }

                // Each asset claims its content object and, when set, its sidecar object.
                foreach (var asset in manifest.Assets)
                {
                    claimed.Add(RemoteStorageDefaults.ObjectKey(asset.ContentHash));
                    if (asset.SidecarContentHash is string sidecarContentHash)
                    {
                        claimed.Add(RemoteStorageDefaults.ObjectKey(sidecarContentHash));
                    }
                }

                foreach (var artefact in manifest.Artefacts)
                {
                    claimed.Add(RemoteStorageDefaults.ObjectKey(artefact.ContentHash));
                }

                continue;
            }

            // Collected under the full key with its size and modification time, so SweepAsync can
            // age-filter and delete it like any other orphan.
            manifests[entry.Key] = entry.Value;
        }

        return new BucketSurvey(present, claimed, manifests, complete);
    }

    /// <summary>The part of a stored key that follows this store's prefix.</summary>
    private string Relative(string key) =>
        this._prefix.Length > 0 && key.StartsWith(this._prefix, StringComparison.Ordinal)
            ? key[this._prefix.Length..] : key;

    /// <summary>
    /// Manifests are never candidates here; they reach SweepAsync only through OrphanManifests.
    /// </summary>
    private bool IsCandidate(string key)
    {
        var text = this.Relative(key);
        return text != null && (text.StartsWith("objects/", StringComparison.Ordinal) || text.StartsWith("inbox/", StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns null when the storage returns no text, when deserialization yields null, or when
    /// reading or parsing throws anything other than cancellation.
    /// </summary>
    private async Task<ShootingManifest?> ReadManifestAsync(string key, CancellationToken cancellationToken)
    {
        try
        {
            var text = await this._storage.ReadTextAsync(key, cancellationToken);
            return text == null ? null : JsonSerializer.Deserialize<ShootingManifest>(text, ShootingManifest.Json);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            this.LogUnreadableManifest(key);
            return null;
        }
    }

    /// <summary>
    /// Objects modified within this span are left in place by both SweepAsync and
    /// DeletePurgedAsync.
    /// </summary>
    private static readonly TimeSpan MinimumAge = TimeSpan.FromDays(1);

    [Microsoft.Extensions.Logging.LoggerMessageAttribute(EventId = 548992106, Level = Microsoft.Extensions.Logging.LogLevel.Information, Message = "Orphan sweep (apply: {Applied}): {Scanned} object(s), {Orphans} unclaimed, {Deleted} deleted, {Failed} failed.")]
    private partial void LogSwept(bool applied, int scanned, int orphans, int deleted, int failed);

    [Microsoft.Extensions.Logging.LoggerMessageAttribute(EventId = 631164525, Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "Could not read the manifest {Key}; everything it claims is kept.")]
    private partial void LogUnreadableManifest(string key);

    [Microsoft.Extensions.Logging.LoggerMessageAttribute(EventId = 1672714969, Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "Could not delete the unclaimed object {Key}.")]
    private partial void LogDeleteFailed(string key, Exception exception);

    [Microsoft.Extensions.Logging.LoggerMessageAttribute(EventId = 1241256713, Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "A manifest could not be read; the {Owed} owed hash(es) wait for the next pass.")]
    private partial void LogPurgedObjectsWait(int owed);

    [Microsoft.Extensions.Logging.LoggerMessageAttribute(EventId = 485246408, Level = Microsoft.Extensions.Logging.LogLevel.Information, Message = "Purged objects: {Owed} hash(es) owed, {Gone} gone.")]
    private partial void LogPurgedObjects(int owed, int gone);

    /// <summary>
    /// Claimed holds relative keys while Present and OrphanManifests hold full stored keys;
    /// Complete is false once any known shooting's manifest was unreadable.
    /// </summary>
    private sealed record BucketSurvey(
        IReadOnlyDictionary<string, RemoteObject> Present,
        IReadOnlySet<string> Claimed,
        IReadOnlyDictionary<string, RemoteObject> OrphanManifests,
        bool Complete);
}

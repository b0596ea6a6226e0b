/*
 * Maps each asset repository call onto an HTTP request to the catalog host through
 * CatalogHttpClient. Reads become GET calls, or POST calls when a collection of ids or hashes goes
 * in the body, and the responses are deserialized into assets, lists or counts. Writes become PUT
 * or POST calls that carry small request records from CatalogRequests. QueryAsync and CountAsync
 * both start from the shared Filters helper, which turns an AssetQuery into query-string
 * parameters. A notification is raised only after the awaited request returns, so a request that
 * throws never signals anyone, and several bulk writes return early on an empty collection without
 * contacting the host.
 */
using ZalviRel.CatalogClient.Http;
using ZalviRel.Core.Analysis;
using ZalviRel.Core.Catalog;
using static ZalviRel.Core.Catalog.CatalogRequests;
using static ZalviRel.Core.Catalog.CatalogResults;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Media;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Work;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using System.Net.Http;

namespace ZalviRel.CatalogClient.Repositories;

/// <summary>
/// Forwards every asset repository operation to the remote catalog host. Writes that change tags,
/// labels, ratings, locations, retention, copies or trash state raise CatalogArea.Assets; the
/// notifier is optional, so with no notifier the
/// writes still happen but nobody is signalled.
/// </summary>
public sealed class ApiAssetRepository
	(CatalogHttpClient client, ICatalogNotifier? notifier = null) :
	IAssetRepository,
	IAssetHashRepository,
	IAssetMarkRepository,
	IAssetAnalysisRepository,
	IAssetBinRepository,
	IAssetLocationRepository
{
	/// <summary>
	/// Builds on the shared filters and adds sort and paging. The same filter set is used by
	/// CountAsync, but without sort, limit or offset.
	/// </summary>
	public async Task<IReadOnlyList<Asset>> QueryAsync (AssetQuery query, CancellationToken cancellationToken = default) =>
		await client.GetAsync<List<Asset>> (
			Filters ("assets", query).
				Add<AssetSortOrder> ("sort", query.Sort).
				Add ("limit", query.Limit).
				Add ("offset", query.Offset).
				ToString (),
			cancellationToken);

	public async Task<int> CountAsync (AssetQuery query, CancellationToken cancellationToken = default) =>
		await client.GetAsync<int> (Filters ("assets/count", query).ToString (), cancellationToken);

	public async Task<Asset?> GetByIdAsync (Guid id, CancellationToken cancellationToken = default) =>
		await client.GetOrNullAsync<Asset> ($"assets/{id}", cancellationToken);

	/// <summary>
	/// The hash is placed in a path segment, so Uri.EscapeDataString is needed: a value such as
	/// "a/b+c" becomes "a%2Fb%2Bc", so a slash cannot split the route and a plus sign is not read
	/// differently.
	/// </summary>
	public async Task<Asset?> GetByContentHashAsync (string contentHash, CancellationToken cancellationToken = default) =>
		await client.GetOrNullAsync<Asset> ($"assets/by-hash/{Uri.EscapeDataString (contentHash)}", cancellationToken);

	/// <summary>
	/// The hashes go in a POST body rather than the URL, so a large batch is not limited by
	/// query-string length.
	/// </summary>
	public async Task<IReadOnlyList<Asset>> GetByContentHashesAsync (IReadOnlyCollection<string> contentHashes, CancellationToken cancellationToken = default) =>
		await client.PostAsync<IReadOnlyCollection<string>, List<Asset>> ("assets/by-hashes", contentHashes, cancellationToken);

	/// <summary>
	/// The location is put into the path through its ToString form without escaping, unlike the
	/// hash lookups.
	/// </summary>
	public async Task<IReadOnlyList<Asset>> GetByStorageLocationAsync (StorageLocation storageLocation, CancellationToken cancellationToken = default) =>
		await client.GetAsync<IReadOnlyList<Asset>> ($"assets/by-storage-location/{storageLocation}", cancellationToken);

	/// <summary>
	/// Escaped the same way as GetByContentHashAsync, but sent to a different route on the host.
	/// </summary>
	public async Task<Asset?> GetByAnyContentHashAsync (string contentHash, CancellationToken cancellationToken = default) =>
		await client.GetOrNullAsync<Asset> ($"assets/by-any-hash/{Uri.EscapeDataString (contentHash)}", cancellationToken);

	public async Task AddAsync (Asset asset, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull (asset);

		// Nulls the caller's Shooting before serializing, so the request body carries no nested
		// shooting object; the caller's instance keeps Shooting null after this method returns.
		asset.Shooting = null;

		// The host's copy is only used as a source for the fields it assigns; the caller's object
		// is updated in place, not replaced.
		var created = await client.PostAsync<Asset, Asset> ("assets", asset, cancellationToken);

		// Copying the id, timestamps and concurrency token back lets the caller use the same
		// instance for later updates that need the host-assigned values.
		asset.Id = created.Id;
		asset.Created = created.Created;
		asset.LastModified = created.LastModified;
		asset.ConcurrencyToken = created.ConcurrencyToken;
	}

	/// <summary>
	/// Not an async method, so the exception is thrown at the call itself, before any Task exists,
	/// rather than when the result is awaited.
	/// </summary>
	public Task<IReadOnlyCollection<string>> GetAllContentHashesAsync (CancellationToken cancellationToken = default) =>
		throw CatalogMirror.NotMirrored<IAssetRepository> (nameof (GetAllContentHashesAsync));

	/// <summary>
	/// Posts the candidate hashes and gets back the subset the host reports, as a list of strings.
	/// </summary>
	public async Task<IReadOnlyCollection<string>> GetExistingHashesAsync (IReadOnlyCollection<string> hashes, CancellationToken cancellationToken = default) =>
		await client.PostAsync<IReadOnlyCollection<string>, List<string>> ("assets/existing-hashes", hashes, cancellationToken);

	public async Task<IReadOnlyList<KnownLocation>> GetKnownLocationsAsync (IReadOnlyCollection<string> hashes, CancellationToken cancellationToken = default) =>
		await client.PostAsync<IReadOnlyCollection<string>, List<KnownLocation>> (
			"assets/known-locations", hashes, cancellationToken);

	/// <summary>Replaces an asset's tags by name.</summary>
	/// <remarks>
	/// The source is sent as a query parameter (default <see cref="TagSource.Editor"/>).
	/// Only user edits notify the catalog.
	/// </remarks>
	public async Task SetTagsAsync (Guid assetId, IReadOnlyList<string> tagNames, TagSource source = TagSource.Editor, CancellationToken cancellationToken = default)
	{
		// Only the source goes into the query string; the request body holds just the list of tag
		// names.
		var query = new CatalogQuery ($"assets/{assetId}/tags").Add<TagSource> ("source", source);

		await client.SendAsync (HttpMethod.Put, query.ToString (), tagNames, cancellationToken);

		if (source == TagSource.Editor)
		{
			notifier?.Notify (CatalogArea.Assets);
		}
	}

	/// <summary>
	/// limit and the optional shootingId are both added as query parameters on the similarity route
	/// for this asset.
	/// </summary>
	public async Task<IReadOnlyList<SimilarAsset>> FindSimilarAsync (Guid assetId, int limit, Guid? shootingId = null, CancellationToken cancellationToken = default) =>
		await client.GetAsync<List<SimilarAsset>> (
			new CatalogQuery ($"assets/{assetId}/similar").Add ("limit", limit).Add ("shootingId", shootingId).ToString (),
			cancellationToken);

	public async Task<FacetValues> GetFacetValuesAsync (CancellationToken cancellationToken = default) =>
		await client.GetAsync<FacetValues> ("assets/facets", cancellationToken);

	public async Task<IReadOnlyList<string>> GetTagNamesAsync (CancellationToken cancellationToken = default) =>
		await client.GetAsync<List<string>> ("assets/tags", cancellationToken);

	public async Task AddTagAsync (IReadOnlyCollection<Guid> assetIds, string tagName, CancellationToken cancellationToken = default)
	{
		// This bulk write has no empty-collection check, so an empty assetIds still makes a
		// request and still raises a notification.
		await client.SendAsync (HttpMethod.Put, "assets/tags/add", new BulkTag (assetIds, tagName), cancellationToken);
		notifier?.Notify (CatalogArea.Assets);
	}

	public async Task RemoveTagAsync (IReadOnlyCollection<Guid> assetIds, string tagName, CancellationToken cancellationToken = default)
	{
		await client.SendAsync (HttpMethod.Put, "assets/tags/remove", new BulkTag (assetIds, tagName), cancellationToken);
		notifier?.Notify (CatalogArea.Assets);
	}

	public async Task SetColorLabelAsync (IReadOnlyCollection<Guid> assetIds, string? colorLabel, CancellationToken cancellationToken = default)
	{
		// A null colorLabel is sent as is in the BulkColorLabel body, together with the ids.
		await client.SendAsync (HttpMethod.Put, "assets/color-label", new BulkColorLabel (assetIds, colorLabel), cancellationToken);
		notifier?.Notify (CatalogArea.Assets);
	}

	public async Task<IReadOnlyList<Asset>> GetByIdsAsync (IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default) =>
		await client.PostAsync<IReadOnlyCollection<Guid>, List<Asset>> ("assets/by-ids", ids, cancellationToken);

	public async Task<IReadOnlyList<Guid>> GetIdsWithoutCaptureMetadataAsync (CancellationToken cancellationToken = default) =>
		await client.GetAsync<List<Guid>> ("assets/without-capture-metadata", cancellationToken);

	public async Task SetStorageLocationAsync (Guid assetId, StorageLocation location, CancellationToken cancellationToken = default)
	{
		// The location value itself is the PUT body; no wrapper record is used here, unlike the
		// archive-state call.
		await client.SendAsync (HttpMethod.Put, $"assets/{assetId}/storage-location", location, cancellationToken);
		notifier?.Notify (CatalogArea.Assets);
	}

	public async Task SetArchiveStateAsync (Guid assetId, StorageLocation location, Guid? archiveTargetId, CancellationToken cancellationToken = default)
	{
		await client.SendAsync (HttpMethod.Put, $"assets/{assetId}/archive-state", new ArchiveState (location, archiveTargetId), cancellationToken);
		notifier?.Notify (CatalogArea.Assets);
	}

	public async Task SetEditedVersionAsync (Guid assetId, string? editedContentHash, string? editedRelativePath, CancellationToken cancellationToken = default)
	{
		await client.SendAsync (HttpMethod.Put, $"assets/{assetId}/edited-version", new EditedVersion (editedContentHash, editedRelativePath), cancellationToken);
		notifier?.Notify (CatalogArea.Assets);
	}

	public async Task<int> MoveRelativeFolderAsync (Guid shootingId, string oldFolder, string newFolder, CancellationToken cancellationToken = default)
	{
		// The host returns how many assets it moved, and that number is passed back to the caller
		// unchanged.
		var moved = await client.PostAsync<FolderMove, int> (
			"assets/move-folder", new FolderMove (shootingId, oldFolder, newFolder), cancellationToken);

		// Notifies only when something moved: a result of 0 sends no signal, while a result of 3
		// sends a single notification, not one per asset.
		if (moved > 0)
		{
			notifier?.Notify (CatalogArea.Assets);
		}
		
		return moved;
	}

	public async Task SetShootingAsync (IReadOnlyCollection<Guid> assetIds, Guid shootingId, CancellationToken cancellationToken = default)
	{
		await client.SendAsync (HttpMethod.Put, "assets/shooting", new BulkShooting (assetIds, shootingId), cancellationToken);
		notifier?.Notify (CatalogArea.Assets);
	}

	public async Task RelocateAsync (Guid assetId, Guid shootingId, string fileName, string relativePath, string? editedRelativePath, CancellationToken cancellationToken = default)
	{
		await client.SendAsync (HttpMethod.Put, $"assets/{assetId}/relocation", new Relocation (shootingId, fileName, relativePath, editedRelativePath), cancellationToken);
		notifier?.Notify (CatalogArea.Assets);
	}

	public async Task RelocateManyAsync (IReadOnlyList<AssetRelocation> relocations, CancellationToken cancellationToken = default)
	{
		// A null list throws ArgumentNullException here, before the Count check; an empty list
		// returns without contacting the host or notifying.
		ArgumentNullException.ThrowIfNull (relocations);

		if (relocations.Count == 0)
		{
			return;
		}

		await client.SendAsync (HttpMethod.Put, "assets/relocation", new BulkRelocation (relocations), cancellationToken);
		notifier?.Notify (CatalogArea.Assets);
	}

	/// <summary>
	/// The single-asset overload sends one rating and, unlike the bulk overload below, raises no
	/// notification.
	/// </summary>
	public async Task SetRatingAsync (Guid assetId, int? rating, CancellationToken cancellationToken = default) =>
		await client.SendAsync (HttpMethod.Put, $"assets/{assetId}/rating", new Rating (rating), cancellationToken);

	public async Task SetRatingAsync (IReadOnlyCollection<Guid> assetIds, int? rating, CancellationToken cancellationToken = default)
	{
		// An empty id set returns without a request and without a notification; the same pattern
		// is used by the editor-pick, tags, looks and bulk retention writes.
		if (assetIds.Count == 0)
		{
			return;
		}

		await client.SendAsync (HttpMethod.Put, "assets/rating", new BulkRating (assetIds, rating), cancellationToken);
		notifier?.Notify (CatalogArea.Assets);
	}

	public async Task SetEditorPickAsync (IReadOnlyCollection<Guid> assetIds, EditorPick? pick, CancellationToken cancellationToken = default)
	{
		if (assetIds.Count == 0)
		{
			return;
		}

		await client.SendAsync (HttpMethod.Put, "assets/editor-pick", new BulkEditorPick (assetIds, pick), cancellationToken);
		notifier?.Notify (CatalogArea.Assets);
	}

	public async Task SetTagsAsync (IReadOnlyCollection<AssetTagNames> assets, TagSource source, CancellationToken cancellationToken = default)
	{
		if (assets.Count == 0)
		{
			return;
		}

		// The source travels inside the BulkTags body here, whereas the single-asset SetTagsAsync
		// sends it as a query parameter.
		await client.SendAsync (HttpMethod.Put, "assets/tags", new BulkTags (source, assets), cancellationToken);
		notifier?.Notify (CatalogArea.Assets);
	}

	public async Task SetLooksAsync (IReadOnlyCollection<AssetLook> looks, CancellationToken cancellationToken = default)
	{
		if (looks.Count == 0)
		{
			return;
		}

		// The looks collection is itself the request body.
		await client.SendAsync (HttpMethod.Put, "assets/looks", looks, cancellationToken);
		notifier?.Notify (CatalogArea.Assets);
	}

	public async Task SetRetentionAsync (Guid assetId, AssetRetention retention, CancellationToken cancellationToken = default)
	{
		await client.SendAsync (HttpMethod.Put, $"assets/{assetId}/retention", retention, cancellationToken);
		notifier?.Notify (CatalogArea.Assets);
	}

	public async Task SetRetentionAsync (IReadOnlyCollection<Guid> assetIds, AssetRetention retention, CancellationToken cancellationToken = default)
	{
		if (assetIds.Count == 0)
		{
			return;
		}

		await client.SendAsync (HttpMethod.Put, "assets/retention", new BulkRetention (assetIds, retention), cancellationToken);
		notifier?.Notify (CatalogArea.Assets);
	}

	/// <summary>
	/// Returns the client's task directly and raises no notification; the sharpness, detections,
	/// embedding, perceptual-hash, duplicate-cluster and analysis-completed writes follow the same
	/// pattern.
	/// </summary>
	public Task SetCaptureMetadataAsync (Guid assetId, CaptureMetadata? metadata, CancellationToken cancellationToken = default) =>
		client.SendAsync (HttpMethod.Put, $"assets/{assetId}/capture-metadata", metadata, cancellationToken);

	public Task SetSharpnessScoreAsync (Guid assetId, double? score, CancellationToken cancellationToken = default) =>
		client.SendAsync (HttpMethod.Put, $"assets/{assetId}/sharpness", new Sharpness (score), cancellationToken);

	public async Task<IReadOnlyList<Guid>> GetIdsPendingAnalysisInShootingAsync (Guid shootingId, IReadOnlyCollection<HostAnalyzerDescriptor> active, CancellationToken cancellationToken = default)
	{
		// Checked first so a null argument gives ArgumentNullException instead of failing inside
		// the spread below.
		ArgumentNullException.ThrowIfNull (active);
		// The spread copies the descriptors into an array, so the body is always serialized as
		// HostAnalyzerDescriptor[] whatever collection type the caller passed.
		return await client.PostAsync<HostAnalyzerDescriptor[], List<Guid>> ($"assets/pending-analysis/{shootingId}", [.. active], cancellationToken);
	}

	public Task ReplaceDetectionsAsync (Guid assetId, IReadOnlyList<AssetDetection> detections, CancellationToken cancellationToken = default) =>
		client.SendAsync (HttpMethod.Put, $"assets/{assetId}/detections", detections, cancellationToken);

	/// <summary>
	/// POST with kind, target id, the copy records and the verification time in one RegisterCopies
	/// body; a notification follows even if copies is empty.
	/// </summary>
	public async Task RegisterCopiesAsync (AssetCopyKind kind, Guid targetId, IReadOnlyCollection<AssetCopyRecord> copies, DateTime verifiedAt, CancellationToken cancellationToken = default)
	{
		await client.SendAsync (HttpMethod.Post, "assets/copies", new RegisterCopies (kind, targetId, copies, verifiedAt), cancellationToken);
		notifier?.Notify (CatalogArea.Assets);
	}

	public async Task RemoveCopiesAsync (AssetCopyKind kind, Guid targetId, IReadOnlyCollection<Guid> assetIds, CancellationToken cancellationToken = default)
	{
		// Mirrors RegisterCopiesAsync: the same kind and target identify which copies the host
		// should drop for the given assets.
		await client.SendAsync (HttpMethod.Post, "assets/copies/remove", new RemoveCopies (kind, targetId, assetIds), cancellationToken);
		notifier?.Notify (CatalogArea.Assets);
	}

	/// <summary>
	/// Both filters are optional; each is handed to CatalogQuery.Add as a nullable id.
	/// </summary>
	public async Task<IReadOnlyList<AssetCopy>> GetCopiesAsync (Guid? shootingId = null, Guid? assetId = null, CancellationToken cancellationToken = default) =>
		await client.GetAsync<List<AssetCopy>> (new CatalogQuery ("assets/copies").Add ("shootingId", shootingId).Add ("assetId", assetId).ToString (), cancellationToken);

	/// <summary>
	/// Embedding bytes and the model name travel together in one Embedding record, so both are
	/// updated in a single request.
	/// </summary>
	public Task SetEmbeddingAsync (Guid assetId, byte[]? embedding, string? embeddingModel, CancellationToken cancellationToken = default) =>
		client.SendAsync (HttpMethod.Put, $"assets/{assetId}/embedding", new Embedding (embedding, embeddingModel), cancellationToken);

	public Task SetPerceptualHashAsync (Guid assetId, string? perceptualHash, CancellationToken cancellationToken = default) =>
		client.SendAsync (HttpMethod.Put, $"assets/{assetId}/perceptual-hash", new PerceptualHash (perceptualHash), cancellationToken);

	/// <summary>
	/// All assignments for the shooting are sent in one PUT body, keyed by the shooting id in the
	/// path.
	/// </summary>
	public Task ApplyDuplicateClustersAsync (Guid shootingId, IReadOnlyList<DuplicateClusterAssignment> assignments, CancellationToken cancellationToken = default) =>
		client.SendAsync (HttpMethod.Put, $"assets/duplicate-clusters/{shootingId}", assignments, cancellationToken);

	public Task SetAnalysisCompletedAsync (Guid assetId, AssetAnalysisKind kind, string? modelKey, CancellationToken cancellationToken = default) =>
		client.SendAsync (HttpMethod.Put, $"assets/{assetId}/analysis-completed", new AnalysisCompleted (kind, modelKey), cancellationToken);

	public async Task<IReadOnlyList<Asset>> TrashAsync (IReadOnlyCollection<Guid> assetIds, CancellationToken cancellationToken = default)
	{
		if (assetIds.Count == 0)
		{
			// Returns a fresh empty list without a request, so callers can always iterate the
			// result.
			return [];
		}

		// The host replies with the assets it trashed, and that list is returned to the caller
		// after the notification.
		var trashed = await client.PostAsync<IReadOnlyCollection<Guid>, List<Asset>> ("assets/trash", assetIds, cancellationToken);

		notifier?.Notify (CatalogArea.Assets);

		return trashed;
	}

	public async Task UntrashAsync (IReadOnlyCollection<Guid> assetIds, CancellationToken cancellationToken = default)
	{
		if (assetIds.Count == 0)
		{
			return;
		}

		// Unlike TrashAsync, no result is read back; the request only has to complete.
		await client.SendAsync (HttpMethod.Post, "assets/untrash", assetIds, cancellationToken);

		notifier?.Notify (CatalogArea.Assets);
	}

	public async Task<IReadOnlyList<Asset>> GetTrashedAsync (CancellationToken cancellationToken = default) =>
		await client.GetAsync<List<Asset>> ("assets/trashed", cancellationToken);

	public async Task<Asset?> GetTrashedByIdAsync (Guid id, CancellationToken cancellationToken = default) =>
		await client.GetOrNullAsync<Asset> ($"assets/trashed/{id}", cancellationToken);

	public async Task<IReadOnlyList<Asset>> PurgeAsync (IReadOnlyCollection<Guid> assetIds, CancellationToken cancellationToken = default)
	{
		if (assetIds.Count == 0)
		{
			return [];
		}

		// Same shape as TrashAsync: an empty input returns an empty list, otherwise the host's
		// list of purged assets is returned after notifying.
		var purged = await client.PostAsync<IReadOnlyCollection<Guid>, List<Asset>> ("assets/purge", assetIds, cancellationToken);

		notifier?.Notify (CatalogArea.Assets);

		return purged;
	}

	public async Task<IReadOnlyList<ReturningContent>> GetReturningAsync (IReadOnlyCollection<string> contentHashes, CancellationToken cancellationToken = default)
	{
		// A read, so there is no notification; an empty input short-circuits to an empty list
		// without a request.
		if (contentHashes.Count == 0)
		{
			return [];
		}

		return await client.PostAsync<IReadOnlyCollection<string>, List<ReturningContent>> ("assets/returning", contentHashes, cancellationToken);
	}

	/// <summary>
	/// Like GetAllContentHashesAsync, this throws synchronously at the call.
	/// </summary>
	public Task<IReadOnlyList<string>> GetPendingTombstonesAsync (CancellationToken cancellationToken = default) =>
		throw CatalogMirror.NotMirrored<IAssetRepository> (nameof (GetPendingTombstonesAsync));

	/// <summary>
	/// Also throws at the call, before either collection is looked at.
	/// </summary>
	public Task CloseTombstonesAsync (IReadOnlyCollection<string> objectsRemoved, IReadOnlyCollection<string> revived, CancellationToken cancellationToken = default) =>
		throw CatalogMirror.NotMirrored<IAssetRepository> (nameof (CloseTombstonesAsync));

	/// <summary>
	/// Each AssetQuery property becomes one named parameter. The collection filters (camera models,
	/// lens models, tag names, color labels) go through AddAll, the two date bounds through
	/// AddDate, and every other filter through Add. Range filters come as separate min and max
	/// pairs, so either bound can be given on its own.
	/// </summary>
	private static CatalogQuery Filters (string path, AssetQuery query) =>
		new CatalogQuery (path)
			.Add ("clientId", query.ClientId)
			.Add ("projectId", query.ProjectId)
			.Add ("shootingId", query.ShootingId)
			.Add ("mediaType", query.MediaType)
			.AddAll ("cameraModels", query.CameraModels)
			.AddAll ("lensModels", query.LensModels)
			.Add ("isoMin", query.IsoMin)
			.Add ("isoMax", query.IsoMax)
			.Add ("apertureMin", query.ApertureMin)
			.Add ("apertureMax", query.ApertureMax)
			.Add ("focalLengthMin", query.FocalLengthMin)
			.Add ("focalLengthMax", query.FocalLengthMax)
			.AddDate ("dateTakenFrom", query.DateTakenFrom)
			.AddDate ("dateTakenTo", query.DateTakenTo)
			.Add ("unassigned", query.Unassigned)
			.Add ("minRating", query.MinRating)
			.Add ("maxSharpnessScore", query.MaxSharpnessScore)
			.Add ("onlyClusterBest", query.OnlyClusterBest)
			.AddAll ("tagNames", query.TagNames)
			.AddAll ("colorLabels", query.ColorLabels)
			.Add ("excludeDiscarded", query.ExcludeDiscarded)
			.Add ("excludeTrashed", query.ExcludeTrashed)
			.Add ("search", query.Search);
}

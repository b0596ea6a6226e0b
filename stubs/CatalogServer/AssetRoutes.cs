// Stands in for the ZalviRel Server's catalog API, which is not part of this code: assets (queries,
// lookups, marks, analysis results, trash, copies) and derivations.
using System.Globalization;
using Microsoft.AspNetCore.Mvc;
using ZalviRel.Core.Analysis;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Media;
using ZalviRel.Core.Models;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Work;
using static ZalviRel.Core.Catalog.CatalogRequests;
using static ZalviRel.Core.Catalog.CatalogResults;
using static ZalviRel.StandIn.Store;

namespace ZalviRel.StandIn;

public static class AssetRoutes
{
    public static void Map(RouteGroupBuilder api, WebApplication app)
    {
        var s = app.Services.GetRequiredService<Store>();
        const CatalogArea Assets = CatalogArea.Assets;

        object? Edit(Guid id, Action<Asset> change)
        {
            if (s.Get(s.Assets, id) is not { } asset) return null;
            change(asset);
            Touch(asset);
            return NoContent;
        }

        object EditMany(IEnumerable<Guid> ids, Action<Asset> change)
        {
            foreach (var asset in ids.Distinct().Select(id => s.Get(s.Assets, id)).OfType<Asset>())
            {
                change(asset);
                Touch(asset);
            }

            return NoContent;
        }

        // --- reads --------------------------------------------------------------------------
        api.MapGet("assets", (HttpRequest request) => s.Run(() =>
        {
            var offset = int.TryParse(request.Query["offset"], out var skip) ? Math.Max(0, skip) : 0;
            var limit = int.TryParse(request.Query["limit"], out var take) ? Math.Max(0, take) : int.MaxValue;
            return Sort(Filter(s, request.Query), request.Query["sort"]).Skip(offset).Take(limit).ToList();
        }));
        api.MapGet("assets/count", (HttpRequest request) => s.Run(() => Filter(s, request.Query).Count()));
        api.MapGet("assets/{id:guid}", (Guid id) => s.Run(() => s.Get(s.Assets, id) is { TrashedAt: null } asset ? asset : null));
        api.MapGet("assets/by-hash/{hash}", (string hash) => s.Run(() => s.Assets.Values.FirstOrDefault(asset => asset.TrashedAt is null && asset.ContentHash == hash)));
        api.MapGet("assets/by-any-hash/{hash}", (string hash) => s.Run(() =>
            s.Assets.Values.FirstOrDefault(asset => asset.TrashedAt is null && (asset.ContentHash == hash || asset.EditedContentHash == hash))));
        api.MapGet("assets/trashed/{id:guid}", (Guid id) => s.Run(() => s.Get(s.Assets, id) is { TrashedAt: not null } asset ? asset : null));
        api.MapGet("assets/by-storage-location/{location}", (StorageLocation location) => s.Run(() =>
            s.Assets.Values.Where(asset => asset.TrashedAt is null && asset.StorageLocation == location).ToList()));
        api.MapGet("assets/trashed", () => s.Run(() => s.Assets.Values.Where(asset => asset.TrashedAt is not null).OrderByDescending(asset => asset.TrashedAt).ToList()));
        api.MapGet("assets/facets", () => s.Run(() =>
        {
            var assets = s.Assets.Values.Where(s.InLibrary).ToList();
            List<string> Distinct(Func<Asset, string?> value) =>
                assets.Select(value).Where(text => !string.IsNullOrWhiteSpace(text)).Select(text => text!).Distinct().Order(StringComparer.OrdinalIgnoreCase).ToList();
            return new FacetValues(Distinct(asset => asset.CameraModel), Distinct(asset => asset.LensModel), Distinct(asset => asset.ColorLabel));
        }));
        api.MapGet("assets/tags", () => s.Run(() => s.Tags.Keys.Order(StringComparer.OrdinalIgnoreCase).ToList()));
        api.MapGet("assets/without-capture-metadata", () => s.Run(() =>
            s.Assets.Values.Where(asset => asset.TrashedAt is null && !s.WithCaptureMetadata.Contains(asset.Id)).Select(asset => asset.Id).ToList()));
        api.MapGet("assets/{id:guid}/similar", (Guid id, int limit, Guid? shootingId) => s.Run(() =>
        {
            if (s.Get(s.Assets, id) is not { } asset) return null;
            if (asset.Embedding is null) return new List<SimilarAsset>();
            var vector = Embeddings.Unpack(asset.Embedding);
            return s.Assets.Values
                .Where(other => other.Id != id && other.Embedding is not null && other.EmbeddingModel == asset.EmbeddingModel
                    && s.InLibrary(other) && (shootingId is null || other.ShootingId == shootingId))
                .Select(other => new SimilarAsset(other.Id, Embeddings.CosineSimilarity(vector, Embeddings.Unpack(other.Embedding))))
                .OrderByDescending(similar => similar.Similarity).Take(Math.Max(0, limit)).ToList();
        }));
        api.MapGet("assets/copies", (Guid? shootingId, Guid? assetId) => s.Run(() => s.Copies
            .Where(copy => (assetId is null || copy.AssetId == assetId)
                && (shootingId is null || s.Get(s.Assets, copy.AssetId)?.ShootingId == shootingId))
            .ToList()));

        // --- lookups by hash and id ---------------------------------------------------------
        api.MapPost("assets/by-hashes", ([FromBody] List<string> hashes) => s.Run(() =>
        {
            var wanted = hashes.ToHashSet(StringComparer.Ordinal);
            return s.Assets.Values.Where(asset => asset.TrashedAt is null && wanted.Contains(asset.ContentHash)).ToList();
        }));
        api.MapPost("assets/by-ids", ([FromBody] List<Guid> ids) => s.Run(() =>
            ids.Distinct().Select(id => s.Get(s.Assets, id)).OfType<Asset>().Where(asset => asset.TrashedAt is null).ToList()));
        api.MapPost("assets/existing-hashes", ([FromBody] List<string> hashes) => s.Run(() =>
        {
            var known = s.Assets.Values.SelectMany(asset => new[] { asset.ContentHash, asset.EditedContentHash }).OfType<string>().ToHashSet(StringComparer.Ordinal);
            return hashes.Distinct().Where(known.Contains).ToList();
        }));
        api.MapPost("assets/known-locations", ([FromBody] List<string> hashes) => s.Run(() => hashes.Distinct()
            .Select(hash => s.Assets.Values.FirstOrDefault(asset => asset.TrashedAt is null && asset.ContentHash == hash))
            .OfType<Asset>()
            .Select(asset => new KnownLocation(asset.ContentHash, asset.Id, asset.ShootingId, asset.ShootingId is { } id ? s.Get(s.Shootings, id)?.Title : null))
            .ToList()));
        api.MapPost("assets/returning", ([FromBody] List<string> hashes) => s.Run(() => hashes.Distinct()
            .Select(hash => s.Tombstones.LastOrDefault(tombstone => tombstone.ContentHash == hash))
            .OfType<Tombstone>()
            .Select(tombstone => new ReturningContent(tombstone.ContentHash,
                s.Assets.Values.FirstOrDefault(asset => asset.TrashedAt is null && asset.ContentHash == tombstone.ContentHash)?.Id,
                tombstone.FileName, tombstone.At))
            .ToList()));

        // --- writes -------------------------------------------------------------------------
        api.MapPost("assets", ([FromBody] Asset asset) => s.Run(() =>
        {
            if (asset.ShootingId is { } shooting && s.GetLive(s.Shootings, shooting) is null) return Bad($"There is no shooting {shooting}.");
            (asset.Shooting, asset.DuplicateCluster) = (null, null);
            var tags = asset.AssetTags.Where(tag => tag.Tag?.Name is not null).Select(tag => (tag.Tag.Name, tag.Source)).ToList();
            asset.AssetTags = [];
            var added = s.Add(s.Assets, asset);
            foreach (var (name, source) in tags) LinkTag(s, asset, name, source);
            foreach (var detection in asset.Detections) Stamp(detection).AssetId = asset.Id;
            foreach (var analysis in asset.Analyses) analysis.AssetId = asset.Id;
            return added;
        }, Assets));
        api.MapPost("assets/move-folder", ([FromBody] FolderMove move) => s.Run(() =>
        {
            string Clean(string path) => path.Replace('\\', '/').TrimEnd('/');
            var (from, to) = (Clean(move.OldFolder), Clean(move.NewFolder));
            string? Moved(string? path) => path is null ? null
                : Clean(path) == from ? to
                : Clean(path).StartsWith(from + "/", StringComparison.Ordinal) ? to + Clean(path)[from.Length..] : null;
            var moved = 0;
            foreach (var asset in s.Assets.Values.Where(asset => asset.ShootingId == move.ShootingId))
            {
                var (relative, edited) = (Moved(asset.RelativePath), Moved(asset.EditedRelativePath));
                if (relative is null && edited is null) continue;
                (asset.RelativePath, asset.EditedRelativePath) = (relative ?? asset.RelativePath, edited ?? asset.EditedRelativePath);
                Touch(asset);
                moved++;
            }

            return moved;
        }, Assets));
        api.MapPost("assets/pending-analysis/{shootingId:guid}", (Guid shootingId, [FromBody] List<HostAnalyzerDescriptor> active) => s.Run(() => PendingAnalysis(s, shootingId, active)));
        api.MapPost("assets/trash", ([FromBody] List<Guid> ids) => s.Run(() =>
        {
            var trashed = ids.Distinct().Select(id => s.Get(s.Assets, id)).OfType<Asset>().Where(asset => asset.TrashedAt is null).ToList();
            foreach (var asset in trashed)
            {
                asset.TrashedAt = DateTime.UtcNow;
                Touch(asset);
            }

            return trashed;
        }, Assets));
        api.MapPost("assets/untrash", ([FromBody] List<Guid> ids) => s.Run(() => EditMany(ids, asset => asset.TrashedAt = null), Assets));
        api.MapPost("assets/purge", ([FromBody] List<Guid> ids) => s.Run(() => s.RemoveAssets(ids.Distinct().Select(id => s.Get(s.Assets, id)).OfType<Asset>()
            .Where(asset => asset.TrashedAt is not null && asset.Retention != AssetRetention.Keep).ToList()), Assets));
        api.MapPost("assets/copies", ([FromBody] RegisterCopies register) => s.Run(() =>
        {
            foreach (var record in register.Copies.Where(record => s.Assets.ContainsKey(record.AssetId)))
            {
                // A copy recorded already keeps its verification time.
                var copy = s.Copies.FirstOrDefault(copy => copy.AssetId == record.AssetId && copy.Kind == register.Kind && copy.TargetId == register.TargetId);
                if (copy is null) s.Copies.Add(copy = new AssetCopy { AssetId = record.AssetId, Kind = register.Kind, TargetId = register.TargetId, VerifiedAt = register.VerifiedAt });
                (copy.SizeBytes, copy.ExternalId) = (record.SizeBytes ?? copy.SizeBytes, record.ExternalId ?? copy.ExternalId);
            }

            return NoContent;
        }, Assets));
        api.MapPost("assets/copies/remove", ([FromBody] RemoveCopies remove) => s.Run(() =>
        {
            s.Copies.RemoveAll(copy => copy.Kind == remove.Kind && copy.TargetId == remove.TargetId && remove.AssetIds.Contains(copy.AssetId));
            return NoContent;
        }, Assets));

        // --- one asset ----------------------------------------------------------------------
        api.MapPut("assets/{id:guid}/tags", (Guid id, TagSource? source, [FromBody] List<string> names) =>
            s.Run(() => Edit(id, asset => SetTags(s, asset, names, source ?? TagSource.Editor)), Assets));
        api.MapPut("assets/{id:guid}/storage-location", (Guid id, [FromBody] StorageLocation location) =>
            s.Run(() => Edit(id, asset => (asset.StorageLocation, asset.ArchiveTargetId) = (location, null)), Assets));
        api.MapPut("assets/{id:guid}/archive-state", (Guid id, [FromBody] ArchiveState state) =>
            s.Run(() => Edit(id, asset => (asset.StorageLocation, asset.ArchiveTargetId) = (state.Location, state.ArchiveTargetId)), Assets));
        api.MapPut("assets/{id:guid}/edited-version", (Guid id, [FromBody] EditedVersion edited) =>
            s.Run(() => Edit(id, asset => (asset.EditedContentHash, asset.EditedRelativePath) = (edited.EditedContentHash, edited.EditedRelativePath)), Assets));
        api.MapPut("assets/{id:guid}/relocation", (Guid id, [FromBody] Relocation move) => s.Run(() =>
            s.GetLive(s.Shootings, move.ShootingId) is null ? Bad($"There is no shooting {move.ShootingId}.")
            : Edit(id, asset => Relocate(asset, move.ShootingId, move.FileName, move.RelativePath, move.EditedRelativePath)), Assets));
        api.MapPut("assets/{id:guid}/rating", (Guid id, [FromBody] Rating rating) => s.Run(() => Edit(id, asset => asset.Rating = rating.Value), Assets));
        api.MapPut("assets/{id:guid}/retention", (Guid id, [FromBody] AssetRetention retention) => s.Run(() => Edit(id, asset => asset.Retention = retention), Assets));
        api.MapPut("assets/{id:guid}/capture-metadata", (Guid id, [FromBody] CaptureMetadata? metadata) => s.Run(() => Edit(id, asset =>
        {
            var m = metadata ?? CaptureMetadata.Empty;
            (asset.CameraMake, asset.CameraModel, asset.LensModel, asset.FocalLengthMm, asset.Aperture, asset.Iso, asset.ExposureTimeSeconds) =
                (m.CameraMake, m.CameraModel, m.LensModel, m.FocalLengthMm, m.Aperture, m.Iso, m.ExposureTimeSeconds);
            (asset.DateTaken, asset.FlashFired, asset.WhiteBalance, asset.ColorSpace, asset.GpsLatitude, asset.GpsLongitude) =
                (m.DateTaken, m.FlashFired, m.WhiteBalance, m.ColorSpace, m.GpsLatitude, m.GpsLongitude);
            if (asset is Video video) (video.VideoCodec, video.FrameRate) = (m.VideoCodec, m.FrameRate);
            if (metadata is null) s.WithCaptureMetadata.Remove(id);
            else s.WithCaptureMetadata.Add(id);
        }), Assets));
        api.MapPut("assets/{id:guid}/sharpness", (Guid id, [FromBody] Sharpness sharpness) => s.Run(() => Edit(id, asset => asset.SharpnessScore = sharpness.Score), Assets));
        api.MapPut("assets/{id:guid}/detections", (Guid id, [FromBody] List<AssetDetection> detections) => s.Run(() => Edit(id, asset =>
        {
            foreach (var detection in detections) (Stamp(detection).AssetId, detection.Asset) = (id, null!);
            asset.Detections = detections;
        }), Assets));
        api.MapPut("assets/{id:guid}/embedding", (Guid id, [FromBody] Embedding embedding) =>
            s.Run(() => Edit(id, asset => (asset.Embedding, asset.EmbeddingModel) = (embedding.Vector, embedding.Vector is null ? null : embedding.ModelKey)), Assets));
        api.MapPut("assets/{id:guid}/perceptual-hash", (Guid id, [FromBody] PerceptualHash hash) => s.Run(() => Edit(id, asset => asset.PerceptualHash = hash.Value), Assets));
        api.MapPut("assets/{id:guid}/analysis-completed", (Guid id, [FromBody] AnalysisCompleted done) => s.Run(() => Edit(id, asset =>
        {
            asset.Analyses = [.. asset.Analyses.Where(analysis => analysis.Kind != done.Kind)];
            asset.Analyses.Add(new AssetAnalysis { AssetId = id, Kind = done.Kind, ModelKey = done.ModelKey, CompletedAt = DateTime.UtcNow });
        }), Assets));

        // --- many assets --------------------------------------------------------------------
        api.MapPut("assets/tags/add", ([FromBody] BulkTag bulk) => s.Run(() => EditMany(bulk.AssetIds, asset => LinkTag(s, asset, bulk.TagName, TagSource.Editor)), Assets));
        api.MapPut("assets/tags/remove", ([FromBody] BulkTag bulk) => s.Run(() => EditMany(bulk.AssetIds, asset =>
            asset.AssetTags = [.. asset.AssetTags.Where(tag => !string.Equals(tag.Tag.Name, bulk.TagName.Trim(), StringComparison.OrdinalIgnoreCase))]), Assets));
        api.MapPut("assets/color-label", ([FromBody] BulkColorLabel bulk) => s.Run(() => EditMany(bulk.AssetIds, asset => asset.ColorLabel = bulk.ColorLabel), Assets));
        api.MapPut("assets/shooting", ([FromBody] BulkShooting bulk) => s.Run(() =>
            s.GetLive(s.Shootings, bulk.ShootingId) is null ? Bad($"There is no shooting {bulk.ShootingId}.") : EditMany(bulk.AssetIds, asset => asset.ShootingId = bulk.ShootingId), Assets));
        api.MapPut("assets/relocation", ([FromBody] BulkRelocation bulk) => s.Run(() =>
        {
            // Unknown assets are skipped one by one; the batch still succeeds.
            foreach (var move in bulk.Relocations) Edit(move.AssetId, asset => Relocate(asset, move.ShootingId, move.FileName, move.RelativePath, move.EditedRelativePath));
            return NoContent;
        }, Assets));
        api.MapPut("assets/rating", ([FromBody] BulkRating bulk) => s.Run(() => EditMany(bulk.AssetIds, asset => asset.Rating = bulk.Rating), Assets));
        api.MapPut("assets/editor-pick", ([FromBody] BulkEditorPick bulk) => s.Run(() => EditMany(bulk.AssetIds, asset => asset.EditorPick = bulk.Pick), Assets));
        api.MapPut("assets/tags", ([FromBody] BulkTags bulk) => s.Run(() =>
        {
            foreach (var entry in bulk.Assets) Edit(entry.AssetId, asset => SetTags(s, asset, entry.TagNames, bulk.Source));
            return NoContent;
        }, Assets));
        api.MapPut("assets/looks", ([FromBody] List<AssetLook> looks) => s.Run(() =>
        {
            foreach (var look in looks) Edit(look.AssetId, asset => asset.LookContentHash = look.ContentHash);
            return NoContent;
        }, Assets));
        api.MapPut("assets/retention", ([FromBody] BulkRetention bulk) => s.Run(() => EditMany(bulk.AssetIds, asset => asset.Retention = bulk.Retention), Assets));
        api.MapPut("assets/duplicate-clusters/{shootingId:guid}", (Guid shootingId, [FromBody] List<DuplicateClusterAssignment> assignments) => s.Run(() =>
        {
            // Every member of a group of two or more shares a new cluster id; all others of the shooting have none.
            var cluster = new Dictionary<Guid, (Guid? Cluster, bool Best)>();
            foreach (var group in assignments)
            {
                Guid? id = group.AssetIds.Count > 1 ? Guid.NewGuid() : null;
                foreach (var member in group.AssetIds) cluster[member] = (id, id is not null && member == group.BestAssetId);
            }

            return EditMany(s.Assets.Values.Where(asset => asset.ShootingId == shootingId).Select(asset => asset.Id).ToList(), asset =>
                (asset.DuplicateClusterId, asset.IsSuggestedBestInCluster) = cluster.GetValueOrDefault(asset.Id));
        }, Assets));

        // --- derivations --------------------------------------------------------------------
        api.MapGet("derivations/by-source/{id:guid}", (Guid id) => s.Run(() => s.Derivations.Values.Where(d => d.SourceAssetId == id).OrderBy(d => d.SourceInSeconds).ToList()));
        api.MapGet("derivations/by-derived/{id:guid}", (Guid id) => s.Run(() => s.Derivations.Values.FirstOrDefault(d => d.DerivedAssetId == id)));
        api.MapPost("derivations", ([FromBody] AssetDerivation derivation) => s.Run(() =>
        {
            if (!s.Assets.ContainsKey(derivation.SourceAssetId) || !s.Assets.ContainsKey(derivation.DerivedAssetId)) return Bad("Both assets of a derivation must be in the catalog.");
            (derivation.SourceAsset, derivation.DerivedAsset) = (null!, null!);
            return s.Add(s.Derivations, derivation);
        }, Assets));
    }

    /// <summary>The assets of the shooting that at least one of the active recipes has not reached yet (photos only).</summary>
    public static List<Guid> PendingAnalysis(Store s, Guid shootingId, IReadOnlyCollection<HostAnalyzerDescriptor> active) => s.Assets.Values
        .Where(asset => asset.ShootingId == shootingId && s.InLibrary(asset) && asset is not (Video or Audio)
            && active.Any(recipe => !asset.Analyses.Any(done => done.Kind == recipe.Kind && done.ModelKey == recipe.ModelKey)))
        .Select(asset => asset.Id).ToList();

    public static AssetMediaType MediaType(Asset asset) => asset switch { Video => AssetMediaType.Video, Audio => AssetMediaType.Audio, _ => AssetMediaType.Photo };

    private static void Relocate(Asset asset, Guid shootingId, string fileName, string relativePath, string? editedRelativePath)
    {
        (asset.ShootingId, asset.FileName, asset.RelativePath) = (shootingId, fileName, relativePath);
        if (asset.EditedContentHash is not null) asset.EditedRelativePath = editedRelativePath;
    }

    private static void LinkTag(Store s, Asset asset, string name, TagSource source)
    {
        name = name.Trim();
        if (name.Length == 0) return;
        if (!s.Tags.TryGetValue(name, out var tag)) s.Tags[name] = tag = Stamp(new Tag { Name = name });
        if (!asset.AssetTags.Any(link => link.TagId == tag.Id && link.Source == source))
            asset.AssetTags.Add(new AssetTag { AssetId = asset.Id, TagId = tag.Id, Tag = tag, Source = source });
    }

    /// <summary>Makes the asset carry exactly these names from this source; other sources' tags stay.</summary>
    private static void SetTags(Store s, Asset asset, IEnumerable<string> names, TagSource source)
    {
        asset.AssetTags = [.. asset.AssetTags.Where(link => link.Source != source)];
        foreach (var name in names) LinkTag(s, asset, name, source);
    }

    /// <summary>The filters of <c>AssetQuery</c> as the client sends them (ApiAssetRepository.Filters).</summary>
    private static IEnumerable<Asset> Filter(Store s, IQueryCollection query)
    {
        string? One(string name) => query[name].FirstOrDefault(value => !string.IsNullOrEmpty(value));
        Guid? Id(string name) => One(name) is { } value ? Guid.Parse(value) : null;
        double? Number(string name) => One(name) is { } value ? double.Parse(value, CultureInfo.InvariantCulture) : null;
        DateTime? Date(string name) => One(name) is { } value ? ParseDate(value) : null;
        HashSet<string> All(string name) => query[name].OfType<string>().Where(value => value.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var assets = s.Assets.Values.Where(asset => asset.ShootingId is not { } shooting || Live(s.Get(s.Shootings, shooting)));
        if (Id("clientId") is { } client) assets = assets.Where(asset => asset.ShootingId is { } id && s.Get(s.Shootings, id) is { } shooting && s.ClientOf(shooting) == client);
        if (Id("projectId") is { } project) assets = assets.Where(asset => asset.ShootingId is { } id && s.Get(s.Shootings, id)?.ProjectId == project);
        if (Id("shootingId") is { } shootingId) assets = assets.Where(asset => asset.ShootingId == shootingId);
        if (One("mediaType") is { } type) assets = assets.Where(asset => MediaType(asset) == Enum.Parse<AssetMediaType>(type, ignoreCase: true));
        if (All("cameraModels") is { Count: > 0 } cameras) assets = assets.Where(asset => asset.CameraModel is { } model && cameras.Contains(model));
        if (All("lensModels") is { Count: > 0 } lenses) assets = assets.Where(asset => asset.LensModel is { } model && lenses.Contains(model));
        if (Number("isoMin") is { } isoMin) assets = assets.Where(asset => asset.Iso >= isoMin);
        if (Number("isoMax") is { } isoMax) assets = assets.Where(asset => asset.Iso <= isoMax);
        if (Number("apertureMin") is { } apertureMin) assets = assets.Where(asset => asset.Aperture >= apertureMin);
        if (Number("apertureMax") is { } apertureMax) assets = assets.Where(asset => asset.Aperture <= apertureMax);
        if (Number("focalLengthMin") is { } focalMin) assets = assets.Where(asset => asset.FocalLengthMm >= focalMin);
        if (Number("focalLengthMax") is { } focalMax) assets = assets.Where(asset => asset.FocalLengthMm <= focalMax);
        if (Date("dateTakenFrom") is { } from) assets = assets.Where(asset => (asset.DateTaken ?? asset.Created) >= from);
        if (Date("dateTakenTo") is { } to) assets = assets.Where(asset => (asset.DateTaken ?? asset.Created) < to);
        if (One("unassigned") == "true") assets = assets.Where(asset => asset.ShootingId is null);
        // A minimum of 0 is "any rating", unrated assets included.
        if (Number("minRating") is { } minRating and > 0) assets = assets.Where(asset => asset.Rating >= minRating);
        if (Number("maxSharpnessScore") is { } maxSharpness) assets = assets.Where(asset => asset.SharpnessScore <= maxSharpness);
        if (One("onlyClusterBest") == "true") assets = assets.Where(asset => asset.DuplicateClusterId is null || asset.IsSuggestedBestInCluster);
        foreach (var tag in All("tagNames")) assets = assets.Where(asset => asset.AssetTags.Any(link => string.Equals(link.Tag.Name, tag, StringComparison.OrdinalIgnoreCase)));
        if (All("colorLabels") is { Count: > 0 } labels) assets = assets.Where(asset => asset.ColorLabel is { } label && labels.Contains(label));
        if (One("excludeDiscarded") == "true") assets = assets.Where(asset => asset.Retention != AssetRetention.Discarded);
        if (One("excludeTrashed") == "true") assets = assets.Where(asset => asset.TrashedAt is null);
        if (One("search")?.Trim() is { Length: > 0 } search)
        {
            bool Has(string? text) => text?.Contains(search, StringComparison.OrdinalIgnoreCase) == true;
            assets = assets.Where(asset => Has(asset.FileName + asset.FileExtension) || Has(asset.RelativePath) || Has(asset.CameraModel)
                || Has(asset.LensModel) || asset.AssetTags.Any(link => Has(link.Tag.Name)));
        }

        return assets;
    }

    /// <summary>File name A–Z; capture time oldest first; rating and sharpness highest first; ties by name.</summary>
    private static IEnumerable<Asset> Sort(IEnumerable<Asset> assets, string? sort)
    {
        var order = Enum.TryParse<AssetSortOrder>(sort, ignoreCase: true, out var parsed) ? parsed : AssetSortOrder.FileName;
        var sorted = order switch
        {
            AssetSortOrder.DateTaken => assets.OrderBy(asset => asset.DateTaken ?? asset.Created),
            AssetSortOrder.Rating => assets.OrderByDescending(asset => asset.Rating ?? 0),
            AssetSortOrder.Sharpness => assets.OrderByDescending(asset => asset.SharpnessScore ?? double.MinValue),
            _ => assets.OrderBy(asset => 0),
        };
        return sorted.ThenBy(asset => asset.FileName + asset.FileExtension, StringComparer.OrdinalIgnoreCase).ThenBy(asset => asset.Id);
    }
}

// Stands in for the ZalviRel Server's catalog API, which is not part of this code: collections,
// uploads, delivery, materials, render orders, archive targets, hosts, host work, media and the dump.
using Microsoft.AspNetCore.Mvc;
using ZalviRel.Core.Authentication;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Delivery;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Enums.Materials;
using ZalviRel.Core.Enums.Renders;
using ZalviRel.Core.Materials;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Collections;
using ZalviRel.Core.Models.Hosts;
using ZalviRel.Core.Models.Materials;
using ZalviRel.Core.Models.Renders;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Renders;
using ZalviRel.Core.Work;
using static ZalviRel.Core.Catalog.CatalogRequests;
using static ZalviRel.StandIn.Store;

namespace ZalviRel.StandIn;

public static class LibraryRoutes
{
    private sealed record PendingRequest(Guid HostId, List<HostWorkKind> Kinds, List<HostAnalyzerDescriptor> Analyzers);

    private sealed record ClaimRequest(HostWorkKind Kind, Guid ShootingId, Guid HostId, TimeSpan Lease);

    public static void Map(RouteGroupBuilder api, WebApplication app)
    {
        var s = app.Services.GetRequiredService<Store>();
        var bucket = app.Services.GetRequiredService<Bucket>();
        const CatalogArea Collections = CatalogArea.Collections;

        // Items live in their own table; a collection carries them only where the client asks for them.
        Collection? Bare(Collection? collection) => collection is null ? null : Set(collection, []);
        Collection Set(Collection collection, List<CollectionItem> items)
        {
            collection.Items = items;
            return collection;
        }

        List<CollectionItem> ItemsOf(Guid collectionId) => s.Items.Values.Where(item => item.CollectionId == collectionId)
            .OrderBy(item => item.SortOrder).Select(item => { item.Asset = s.Get(s.Assets, item.AssetId)!; item.Collection = null!; return item; }).ToList();
        Collection? Published(Guid? id) => id is { } value && s.GetLive(s.Collections, value) is { Visibility: not CollectionVisibility.Private } collection ? collection : null;
        IResult? SlugRefusal(Collection collection, Guid id) =>
            !Collection.IsValidSlug(collection.Slug) ? Bad($"'{collection.Slug}' is not a valid slug (lower-case letters, digits, dashes).")
            : s.Collections.Values.Any(other => other.Id != id && string.Equals(other.Slug, collection.Slug, StringComparison.OrdinalIgnoreCase)) ? Bad($"The slug '{collection.Slug}' is taken.")
            : null;
        Collection Prepare(Collection collection)
        {
            foreach (var text in collection.Texts) (Stamp(text).CollectionId, text.Collection) = (collection.Id, null!);
            return Set(collection, []);
        }

        int AddItems(Guid collectionId, IEnumerable<Guid> assetIds)
        {
            var present = s.Items.Values.Where(item => item.CollectionId == collectionId).ToList();
            var next = present.Count == 0 ? 0 : present.Max(item => item.SortOrder) + 1;
            var added = 0;
            foreach (var assetId in assetIds.Distinct().Where(id => s.Assets.ContainsKey(id) && present.All(item => item.AssetId != id)))
            {
                var item = Stamp(new CollectionItem { CollectionId = collectionId, AssetId = assetId, SortOrder = next++ });
                s.Items[item.Id] = item;
                added++;
            }

            return added;
        }

        object? ChangeItems(Guid collectionId, Func<Collection, object> change)
        {
            if (s.GetLive(s.Collections, collectionId) is not { } collection) return null;
            var answer = change(collection);
            collection.LastModified = DateTime.UtcNow;
            return answer;
        }

        // --- collections --------------------------------------------------------------------
        api.MapGet("collections", () => s.Run(() => s.LiveRows(s.Collections).Select(c => Bare(c)!).OrderBy(c => c.SortOrder).ThenBy(c => c.Created).ToList()));
        api.MapGet("collections/by-slug/{slug}", (string slug) => s.Run(() => Bare(s.LiveRows(s.Collections).FirstOrDefault(c => string.Equals(c.Slug, slug, StringComparison.OrdinalIgnoreCase)))));
        api.MapGet("collections/{id:guid}/items", (Guid id) => s.Run(() => s.GetLive(s.Collections, id) is { } collection ? Set(collection, ItemsOf(id)) : null));
        api.MapGet("collections/by-shooting/{id:guid}", (Guid id) => s.Run(() => Bare(s.LiveRows(s.Collections).FirstOrDefault(c => c.ShootingId == id))));
        api.MapGet("collections/by-slug/{slug}/published-items", (string slug) => s.Run(() =>
            Published(s.LiveRows(s.Collections).FirstOrDefault(c => string.Equals(c.Slug, slug, StringComparison.OrdinalIgnoreCase))?.Id) is { } collection ? ItemsOf(collection.Id) : []));
        api.MapGet("collections/published-items/{id:guid}", (Guid id) => s.Run(() =>
            s.Get(s.Items, id) is { } item && Published(item.CollectionId) is not null ? ItemsOf(item.CollectionId).First(i => i.Id == id) : null));
        api.MapGet("collections/picked-counts", () => s.Run(() => s.Items.Values
            .Where(item => item.ClientSelectedAt is not null && Live(s.Get(s.Collections, item.CollectionId)))
            .GroupBy(item => item.CollectionId).ToDictionary(group => group.Key, group => group.Count())));
        api.MapGet("collections/deleted", () => s.Run(() => s.DeletedRows(s.Collections).Select(c => Bare(c)!).ToList()));
        api.MapPost("collections/by-access-code", ([FromBody] string typedCode) => s.Run(() =>
        {
            var code = AccessCodes.Normalise(typedCode);
            return Bare(code is null ? null : s.LiveRows(s.Collections).FirstOrDefault(c => c.Visibility != CollectionVisibility.Private
                && AccessCodes.Normalise(c.AccessCode) == code && (c.AccessCodeExpiresAt is null || c.AccessCodeExpiresAt > DateTime.UtcNow)));
        }));
        api.MapPost("collections", ([FromBody] Collection collection) => s.Run(() => SlugRefusal(collection, collection.Id) ?? s.Add(s.Collections, Prepare(collection)), Collections));
        api.MapPut("collections/{id:guid}", (Guid id, [FromBody] Collection collection) => s.Run(() => SlugRefusal(collection, id) ?? s.Replace(s.Collections, id, Prepare(collection)), Collections));
        api.MapDelete("collections/{id:guid}", (Guid id) => s.Run(() => s.SoftDelete(s.Get(s.Collections, id)), Collections));
        api.MapPost("collections/{id:guid}/restore", (Guid id) => s.Run(() => s.Restore(s.Get(s.Collections, id)), Collections));
        api.MapDelete("collections/{id:guid}/purge", (Guid id) => s.Run(() =>
        {
            if (s.Get(s.Collections, id) is not { DeletedAt: not null }) return null;
            s.Collections.Remove(id);
            foreach (var item in s.Items.Values.Where(item => item.CollectionId == id).ToList()) s.Items.Remove(item.Id);
            return NoContent;
        }, Collections));
        api.MapPost("collections/{id:guid}/items", (Guid id, [FromBody] List<Guid> assetIds) => s.Run(() => ChangeItems(id, _ => { AddItems(id, assetIds); return NoContent; }), Collections));
        api.MapPost("collections/{id:guid}/items/removed", (Guid id, [FromBody] List<Guid> itemIds) => s.Run(() => ChangeItems(id, _ =>
        {
            foreach (var itemId in itemIds) if (s.Get(s.Items, itemId)?.CollectionId == id) s.Items.Remove(itemId);
            return NoContent;
        }), Collections));
        api.MapPut("collections/{id:guid}/items/order", (Guid id, [FromBody] List<Guid> itemIds) => s.Run(() => ChangeItems(id, _ =>
        {
            var items = s.Items.Values.Where(item => item.CollectionId == id).ToDictionary(item => item.Id);
            if (itemIds.Count != items.Count || !itemIds.All(items.ContainsKey) || itemIds.Distinct().Count() != itemIds.Count)
                return Bad("The order must name exactly the collection's current items.");
            for (var index = 0; index < itemIds.Count; index++)
            {
                items[itemIds[index]].SortOrder = index;
                Touch(items[itemIds[index]]);
            }

            return NoContent;
        }), Collections));
        api.MapPut("collections/items/{itemId:guid}/client-selection", (Guid itemId, [FromBody] bool selected) => s.Run(() =>
        {
            if (s.Get(s.Items, itemId) is not { } item) return null;
            item.ClientSelectedAt = selected ? item.ClientSelectedAt ?? DateTime.UtcNow : null;
            Touch(item);
            return NoContent;
        }, Collections));

        // --- delivery: the shooting's picked assets as a gallery with an access code ----------
        // The link the UI builds for a code-protected gallery (Collections.razor.cs); the stand-in serves no gallery page.
        string GalleryUrl(HttpRequest request, Collection collection) => $"{request.Scheme}://{request.Host}/g/{collection.AccessCode}";
        api.MapPost("shootings/{id:guid}/delivery", (Guid id, HttpRequest request) => s.Run(() =>
        {
            if (s.GetLive(s.Shootings, id) is not { } shooting) return new ShootingDeliveryResult(ShootingDeliveryOutcome.NotFound, null, null, null, 0);
            var keepers = s.Assets.Values.Where(asset => asset.ShootingId == id && s.InLibrary(asset) && asset.EditorPick == EditorPick.Picked && asset.Retention != AssetRetention.Discarded)
                .OrderBy(asset => asset.DateTaken ?? asset.Created).ThenBy(asset => asset.FileName).Select(asset => asset.Id).ToList();
            if (keepers.Count == 0) return new ShootingDeliveryResult(ShootingDeliveryOutcome.NoKeepers, null, null, null, 0);
            var collection = s.LiveRows(s.Collections).FirstOrDefault(c => c.ShootingId == id);
            var created = collection is null;
            collection ??= (Collection)s.Add(s.Collections, new Collection
            {
                Slug = Collection.UniqueSlug(shooting.Title, [.. s.Collections.Values]),
                Visibility = CollectionVisibility.Code, ShootingId = id, ClientId = s.ClientOf(shooting),
                AccessCode = AccessCodes.New(), AllowZipDownload = true,
            });
            AddItems(collection.Id, keepers);
            Touch(collection);
            shooting.DeliveredAt = DateTime.UtcNow;
            if (!created) s.Publish(CatalogEvent.ForCollection(Sender, collection.Id));
            return new ShootingDeliveryResult(created ? ShootingDeliveryOutcome.Created : ShootingDeliveryOutcome.Updated, collection.Id,
                GalleryUrl(request, collection), collection.AccessCode, s.Items.Values.Count(item => item.CollectionId == collection.Id));
        }, Collections, CatalogArea.Shootings));
        api.MapPost("shootings/{id:guid}/delivery/client-mail", (Guid id) => s.Run(() =>
        {
            // The stand-in sends no mail: with a gallery and an address it answers that no mail server is set up.
            if (s.GetLive(s.Shootings, id) is not { } shooting) return new ClientMailResult(ClientMailOutcome.NotFound, null);
            if (!s.LiveRows(s.Collections).Any(c => c.ShootingId == id)) return new ClientMailResult(ClientMailOutcome.NoGallery, null);
            var email = s.ClientOf(shooting) is { } clientId ? s.Get(s.Clients, clientId)?.Email : null;
            return string.IsNullOrWhiteSpace(email) ? new ClientMailResult(ClientMailOutcome.NoClientEmail, null) : new ClientMailResult(ClientMailOutcome.NoMailServer, email);
        }));
        api.MapGet("shootings/{id:guid}/delivery", (Guid id, HttpRequest request) => s.Run(() =>
        {
            if (s.GetLive(s.Shootings, id) is not { } shooting || s.LiveRows(s.Collections).FirstOrDefault(c => c.ShootingId == id) is not { } collection) return null;
            var items = s.Items.Values.Where(item => item.CollectionId == collection.Id).ToList();
            return new ShootingDeliveryStatus(collection.Id, collection.Slug, GalleryUrl(request, collection), collection.AccessCode, collection.AccessCodeExpiresAt,
                items.Count, items.Count(item => item.ClientSelectedAt is not null), collection.ClientSubmittedAt, collection.LastOpenedAt, shooting.DeliveredAt);
        }));

        // --- uploads ------------------------------------------------------------------------
        api.MapGet("uploads/access/by-client/{id:guid}", (Guid id) => s.Run(() => s.UploadAccess.Values.FirstOrDefault(access => access.ClientId == id)));
        api.MapPost("uploads/access", ([FromBody] UploadAccess access) => s.Run(() =>
            s.GetLive(s.Clients, access.ClientId) is null ? Bad($"There is no client {access.ClientId}.") : s.Add(s.UploadAccess, BareAccess(access)), CatalogArea.Uploads));
        api.MapPut("uploads/access/{id:guid}", (Guid id, [FromBody] UploadAccess access) => s.Run(() => s.Replace(s.UploadAccess, id, BareAccess(access)), CatalogArea.Uploads));
        api.MapDelete("uploads/access/{id:guid}", (Guid id) => s.Run(() => s.UploadAccess.Remove(id) ? NoContent : null, CatalogArea.Uploads));
        api.MapGet("uploads/items", (Guid? clientId) => s.Run(() => s.UploadItems.Values.Where(item => clientId is null || item.ClientId == clientId).OrderBy(item => item.Created).ToList()));
        api.MapGet("uploads/items/count", () => s.Run(() => s.UploadItems.Values.Count(item => item.ReceivedAt is not null)));
        api.MapGet("uploads/items/{id:guid}", (Guid id) => s.Run(() => s.Get(s.UploadItems, id)));
        api.MapDelete("uploads/items/{id:guid}", (Guid id) => s.Run(() => s.UploadItems.Remove(id) ? NoContent : null, CatalogArea.Uploads));

        // --- materials ----------------------------------------------------------------------
        api.MapGet("materials", (bool? includeTrashed) => s.Run(() => s.Materials.Values.Where(m => includeTrashed == true || m.TrashedAt is null).OrderBy(m => m.AddedAt).ToList()));
        api.MapGet("materials/by-hash/{kind}/{hash}", (MaterialKind kind, string hash) => s.Run(() => s.Materials.Values.FirstOrDefault(m => m.Kind == kind && m.ContentHash == hash)));
        api.MapPost("materials", ([FromBody] Material material) => s.Run(() =>
        {
            if (material.Id == Guid.Empty) material.Id = Guid.NewGuid();
            if (s.Materials.ContainsKey(material.Id)) return Conflict($"A material with id {material.Id} exists already.");
            (material.AddedAt, material.TrashedAt) = (DateTime.UtcNow, null);
            return s.Materials[material.Id] = material;
        }, CatalogArea.Materials));
        api.MapPost("materials/{id:guid}/trash", (Guid id) => s.Run(() => s.Get(s.Materials, id) is { } m ? Done(() => m.TrashedAt ??= DateTime.UtcNow) : null, CatalogArea.Materials));
        api.MapPost("materials/{id:guid}/restore", (Guid id) => s.Run(() => s.Get(s.Materials, id) is { } m ? Done(() => m.TrashedAt = null) : null, CatalogArea.Materials));
        api.MapDelete("materials/{id:guid}", (Guid id) => s.Run(() => s.Materials.Remove(id, out var m) ? new PurgedMaterial(m.ContentHash) : null, CatalogArea.Materials));

        // --- render orders ------------------------------------------------------------------
        api.MapPost("render-orders", ([FromBody] RenderOrder order) => s.Run(() =>
        {
            if (order.Id == Guid.Empty) order.Id = Guid.NewGuid();
            if (s.RenderOrders.ContainsKey(order.Id)) return Conflict($"A render order with id {order.Id} exists already.");
            (order.RequestedAt, order.Status, order.Percent, order.FinishedAt, order.NotifiedAt) = (DateTime.UtcNow, RenderOrderStatus.Queued, 0, null, null);
            return s.RenderOrders[order.Id] = order;
        }, CatalogArea.RenderOrders));
        api.MapGet("render-orders/{id:guid}", (Guid id) => s.Run(() => s.Get(s.RenderOrders, id)));
        api.MapGet("render-orders", (Guid shootingId, int? take) => s.Run(() =>
            s.RenderOrders.Values.Where(o => o.ShootingId == shootingId).OrderByDescending(o => o.RequestedAt).Take(Math.Max(0, take ?? RenderOrderDefaults.RecentPerShooting)).ToList()));
        api.MapGet("render-orders/next", (Guid hostId, Guid shootingId) => s.Run(() =>
        {
            // Taking the oldest queued order for this host moves it on, so a second ask does not get it.
            var order = s.RenderOrders.Values.Where(o => o.ShootingId == shootingId && o.Status == RenderOrderStatus.Queued && (o.TargetHostId == hostId || o.TargetHostId == Guid.Empty))
                .OrderBy(o => o.RequestedAt).FirstOrDefault();
            if (order is not null) (order.Status, order.TargetHostId) = (RenderOrderStatus.Running, hostId);
            return order;
        }, CatalogArea.RenderOrders));
        api.MapPost("render-orders/{id:guid}/progress", (Guid id, [FromBody] RenderOrderProgress progress) => s.Run(() =>
        {
            if (s.Get(s.RenderOrders, id) is not { } order || !Ongoing(order.Status)) return new RenderOrderChange(false);
            var before = (order.Status, order.Percent, order.OutputFileName, order.ErrorCode, order.ErrorDetail);
            (order.Status, order.Percent, order.OutputFileName, order.ErrorCode, order.ErrorDetail) =
                (progress.Status, Math.Clamp(progress.Percent, 0, 100), progress.OutputFileName ?? order.OutputFileName, progress.ErrorCode, progress.ErrorDetail);
            order.FinishedAt = Ongoing(order.Status) && order.Status != RenderOrderStatus.Failed ? null : order.FinishedAt ?? DateTime.UtcNow;
            return new RenderOrderChange(before != (order.Status, order.Percent, order.OutputFileName, order.ErrorCode, order.ErrorDetail));
        }, CatalogArea.RenderOrders));
        api.MapPost("render-orders/{id:guid}/cancel", (Guid id) => s.Run(() =>
        {
            if (s.Get(s.RenderOrders, id) is not { } order || !Ongoing(order.Status)) return new RenderOrderChange(false);
            (order.Status, order.FinishedAt) = (RenderOrderStatus.Cancelled, DateTime.UtcNow);
            return new RenderOrderChange(true);
        }, CatalogArea.RenderOrders));
        api.MapGet("render-orders/unnotified", (Guid hostId) => s.Run(() => s.RenderOrders.Values
            .Where(o => o.RequestedByHostId == hostId && o.FinishedAt is not null && o.NotifiedAt is null).OrderBy(o => o.FinishedAt).ToList()));
        api.MapPost("render-orders/{id:guid}/notified", (Guid id) => s.Run(() => s.Get(s.RenderOrders, id) is { } o ? Done(() => o.NotifiedAt ??= DateTime.UtcNow) : null));

        // --- archive targets ----------------------------------------------------------------
        api.MapGet("archive-targets", () => s.Run(() => s.ArchiveTargets.Values.OrderBy(t => t.RegisteredAt).ToList()));
        api.MapGet("archive-targets/{id:guid}", (Guid id) => s.Run(() => s.Get(s.ArchiveTargets, id)));
        api.MapGet("archive-targets/{id:guid}/shootings", (Guid id) => s.Run(() =>
        {
            var held = s.Assets.Values.Where(a => a.ArchiveTargetId == id && a.ShootingId is not null).Select(a => a.ShootingId!.Value).ToHashSet();
            return s.Shootings.Values.Where(shooting => held.Contains(shooting.Id)).OrderBy(shooting => shooting.Created).ToList();
        }));
        api.MapPut("archive-targets/{id:guid}", (Guid id, [FromBody] ArchiveTarget target) => s.Run(() =>
        {
            target.Id = id;
            target.RegisteredAt = s.Get(s.ArchiveTargets, id)?.RegisteredAt ?? (target.RegisteredAt == default ? DateTime.UtcNow : target.RegisteredAt);
            if (target.LastSeenAt == default) target.LastSeenAt = DateTime.UtcNow;
            s.ArchiveTargets[id] = target;
            return NoContent;
        }));

        // --- hosts and host work ------------------------------------------------------------
        CatalogHost Touched(Guid hostId, string? name, bool? canRender)
        {
            if (s.Get(s.Hosts, hostId) is not { } host) s.Hosts[hostId] = host = new CatalogHost { Id = hostId, Name = name ?? hostId.ToString() };
            (host.Name, host.CanRender, host.LastSeenAt) = (string.IsNullOrWhiteSpace(name) ? host.Name : name, canRender ?? host.CanRender, DateTime.UtcNow);
            return host;
        }

        api.MapPut("hosts/{hostId:guid}", (Guid hostId, string? hostName, bool? canRender) => s.Run(() => Done(() => Touched(hostId, hostName, canRender)), CatalogArea.Work));
        api.MapPut("hosts/{hostId:guid}/presence/{shootingId:guid}", (Guid hostId, Guid shootingId, string? hostName) => s.Run(() =>
        {
            if (s.GetLive(s.Shootings, shootingId) is null) return null;
            Touched(hostId, hostName, null);
            s.Presence[(hostId, shootingId)] = DateTime.UtcNow;
            return NoContent;
        }, CatalogArea.Work));
        api.MapDelete("hosts/{hostId:guid}/presence/{shootingId:guid}", (Guid hostId, Guid shootingId) => s.Run(() => Done(() => s.Presence.Remove((hostId, shootingId))), CatalogArea.Work));
        api.MapGet("hosts/for-shooting/{shootingId:guid}", (Guid shootingId) => s.Run(() => s.Presence
            .Where(entry => entry.Key.Shooting == shootingId && s.Hosts.ContainsKey(entry.Key.Host) && Live(s.Get(s.Shootings, shootingId)))
            .Select(entry => new ShootingPresence { HostId = entry.Key.Host, Host = s.Hosts[entry.Key.Host], ShootingId = shootingId, Shooting = s.Shootings[shootingId], UpdatedAt = entry.Value })
            .ToList()));
        api.MapGet("hosts", () => s.Run(() => s.Hosts.Values.OrderByDescending(host => host.LastSeenAt)
            .Select(host => new HostInventoryEntry(host, s.Presence.Keys.Count(key => key.Host == host.Id))).ToList()));

        api.MapPost("work/pending", ([FromBody] PendingRequest request) => s.Run(() =>
        {
            var now = DateTime.UtcNow;
            var pending = new List<PendingHostWork>();
            foreach (var shooting in s.LiveRows(s.Shootings).Where(sh => sh.State != ShootingState.Archived && s.Presence.ContainsKey((request.HostId, sh.Id)))
                .OrderByDescending(sh => sh.ProductionDate ?? sh.Created))
            {
                var assets = s.Assets.Values.Where(asset => asset.ShootingId == shooting.Id && s.InLibrary(asset)).ToList();
                foreach (var kind in request.Kinds.Distinct())
                {
                    if (s.Claims.TryGetValue((kind, shooting.Id), out var claim) && claim.HostId != request.HostId && claim.ExpiresAt > now) continue;
                    var count = kind switch
                    {
                        HostWorkKind.Analysis => AssetRoutes.PendingAnalysis(s, shooting.Id, request.Analyzers).Count,
                        HostWorkKind.MediaCache => assets.Count(asset => asset is not Audio
                            && !new[] { asset.ContentHash, asset.EditedContentHash, asset.LookContentHash }.OfType<string>().All(bucket.HasMedia)),
                        HostWorkKind.Looks => assets.Count(asset => AssetRoutes.MediaType(asset) == AssetMediaType.Photo && asset.LookContentHash is null),
                        HostWorkKind.Render => s.RenderOrders.Values.Count(o => o.ShootingId == shooting.Id && o.Status == RenderOrderStatus.Queued
                            && (o.TargetHostId == request.HostId || o.TargetHostId == Guid.Empty)),
                        _ => 0,
                    };
                    if (count > 0) pending.Add(new PendingHostWork(kind, shooting.Id, shooting.Title, count));
                }
            }

            return pending;
        }));
        api.MapPost("work/claim", ([FromBody] ClaimRequest request) => s.Run(() =>
        {
            // One host per (kind, shooting): a lapsed claim is taken over, a held one is extended for its holder.
            var now = DateTime.UtcNow;
            if (s.Claims.TryGetValue((request.Kind, request.ShootingId), out var held) && held.HostId != request.HostId && held.ExpiresAt > now) return false;
            s.Claims[(request.Kind, request.ShootingId)] = new Claim(request.HostId, now + request.Lease, request.Lease);
            return true;
        }, CatalogArea.Work));
        api.MapDelete("work/claim/{shootingId:guid}", (Guid shootingId, HostWorkKind kind, Guid hostId) => s.Run(() =>
            Done(() => s.Claims.GetValueOrDefault((kind, shootingId))?.HostId == hostId && s.Claims.Remove((kind, shootingId))), CatalogArea.Work));
        api.MapPost("work/runs", ([FromBody] StartRun start) => s.Run(() =>
        {
            var now = DateTime.UtcNow;
            var run = new WorkRun { Id = Guid.NewGuid(), Kind = start.Kind, ShootingId = start.ShootingId, ShootingTitle = start.ShootingTitle ?? "", HostId = start.HostId,
                HostName = start.HostName ?? "", StartedAt = now, UpdatedAt = now, Total = start.Total };
            s.Runs[run.Id] = run;
            return run.Id;
        }, CatalogArea.Work));
        api.MapPut("work/runs/{id:guid}", (Guid id, [FromBody] ReportRun report) => s.Run(() =>
        {
            if (s.Get(s.Runs, id) is not { } run) return null;
            (run.Done, run.Total, run.UpdatedAt) = (report.Done, report.Total, DateTime.UtcNow);
            // A progress report extends the holder's lease.
            if (s.Claims.GetValueOrDefault((run.Kind, run.ShootingId)) is { } claim && claim.HostId == run.HostId)
                s.Claims[(run.Kind, run.ShootingId)] = claim with { ExpiresAt = DateTime.UtcNow + claim.Lease };
            return NoContent;
        }, CatalogArea.Work));
        api.MapPost("work/runs/{id:guid}/finish", (Guid id, [FromBody] FinishRun finish) => s.Run(() =>
            s.Get(s.Runs, id) is { } run ? Done(() => (run.Outcome, run.Done, run.FinishedAt, run.UpdatedAt) = (finish.Outcome, finish.Done, DateTime.UtcNow, DateTime.UtcNow)) : null, CatalogArea.Work));
        api.MapGet("work/runs", (int? limit) => s.Run(() => s.Runs.Values.OrderByDescending(run => run.StartedAt).Take(Math.Clamp(limit ?? 25, 0, HostWorkDefaults.MaxRunPageSize))
            .Select(run =>
            {
                // A run that stopped reporting without an outcome is reported as abandoned.
                if (run is { FinishedAt: null, Outcome: null } && DateTime.UtcNow - run.UpdatedAt > HostWorkDefaults.RunAbandonedAfter) run.Outcome = WorkRunOutcome.Abandoned;
                return run;
            }).ToList()));
        api.MapPut("work/media-published/{shootingId:guid}", (Guid shootingId, [FromBody] MediaPublished published) => s.Run(() =>
            CatalogRoutes.Mark(s, shootingId, shooting => shooting.MediaPublishedAt = published.CompletedAt), CatalogArea.Shootings, CatalogArea.Work));

        // --- media (preview JPEGs by content hash) and the dump -----------------------------
        api.MapPost("media/known", ([FromBody] List<string> hashes) => s.Run(() => hashes.Distinct().Where(bucket.HasMedia).ToList()));
        api.MapPost("media/{hash}", async (string hash, bool? preview, HttpRequest request) => await bucket.PutMediaAsync(hash, preview == true, request.Body));
        api.MapGet("media/{hash}", (string hash, bool? preview) => bucket.MediaPath(hash, preview == true) is { } path && File.Exists(path)
            ? Results.File(path, "image/jpeg") : Results.NotFound());
        api.MapGet("dump", () => Results.File(s.Dump(bucket.Keys("")), "application/json", "zalvirel-catalog.json"));
    }

    /// <summary>An order takes progress until it ends: the statuses the executor persists and the
    /// waiting, rendering and uploading the rendering host reports on its way.</summary>
    private static bool Ongoing(RenderOrderStatus status) =>
        RenderOrderDefaults.IsOpen(status) || status is RenderOrderStatus.Waiting or RenderOrderStatus.Rendering or RenderOrderStatus.Uploading;

    private static IResult Done(Func<object?> change)
    {
        change();
        return NoContent;
    }

    private static UploadAccess BareAccess(UploadAccess access)
    {
        access.Client = null!;
        return access;
    }
}

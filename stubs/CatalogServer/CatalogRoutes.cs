// Stands in for the ZalviRel Server's catalog API, which is not part of this code: users, settings,
// clients, projects, shootings, the event stream and the licence.
using Microsoft.AspNetCore.Mvc;
using ZalviRel.Core.Authentication;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Configuration.Settings;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Accounts;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models;
using ZalviRel.Core.Models.Shootings;
using static ZalviRel.Core.Catalog.CatalogRequests;
using static ZalviRel.StandIn.Store;

namespace ZalviRel.StandIn;

public static class CatalogRoutes
{
    private sealed record SignInRequest(Guid ProviderUserId, string? Email, string? DisplayName);

    private sealed record ProfileRequest(string? DisplayName, byte[]? AvatarJpeg);

    /// <summary>The copy kinds that count as a backup of an asset.</summary>
    public static readonly AssetCopyKind[] BackupKinds = [AssetCopyKind.ArchiveDrive, AssetCopyKind.Bucket, AssetCopyKind.GoogleDrive];

    public static void Map(RouteGroupBuilder api, WebApplication app)
    {
        var s = app.Services.GetRequiredService<Store>();
        var lifetime = app.Services.GetRequiredService<IHostApplicationLifetime>();

        // --- users --------------------------------------------------------------------------
        api.MapGet("users", () => s.Run(() => s.Users.Values.OrderBy(user => user.Created).ToList()));
        api.MapGet("users/{id:guid}", (Guid id) => s.Run(() => s.Get(s.Users, id)));
        api.MapGet("users/active-count", () => s.Run(() => s.Users.Values.Count(user => user.DeactivatedAt is null)));
        api.MapPost("users/sign-in", ([FromBody] SignInRequest request) => s.Run(() =>
        {
            // Matched by the provider's id, else by address (which links the id), as the server resolves a person.
            var email = request.Email is null ? null : User.NormaliseEmail(request.Email);
            var user = s.Users.Values.FirstOrDefault(user => user.ProviderUserId == request.ProviderUserId)
                ?? s.Users.Values.FirstOrDefault(user => user.Email == email && user.ProviderUserId is null);
            if (user is null) return new UserSignInResolution(LoginOutcome.NotInvited, null);
            if (user.DeactivatedAt is not null) return new UserSignInResolution(LoginOutcome.Deactivated, user);
            user.ProviderUserId = request.ProviderUserId;
            user.DisplayName ??= request.DisplayName;
            user.LastSignInAt = DateTime.UtcNow;
            Touch(user);
            return new UserSignInResolution(LoginOutcome.Admitted, user);
        }));
        api.MapPost("users/{id:guid}/profile", (Guid id, [FromBody] ProfileRequest profile) => s.Run(() =>
        {
            if (s.Get(s.Users, id) is not { } user) return null;
            if (profile.AvatarJpeg is { } jpeg && !IsJpeg(jpeg)) return Bad("The avatar must be a JPEG.");
            user.DisplayName = string.IsNullOrWhiteSpace(profile.DisplayName) ? user.DisplayName : profile.DisplayName.Trim();
            user.AvatarJpeg = profile.AvatarJpeg!;
            Touch(user);
            return user;
        }));

        // --- settings (catalog-wide keys; a machine's own keys stay on the machine) ----------
        api.MapGet("settings/{key}", (string key) => s.Run(() => s.Settings.GetValueOrDefault(Uri.UnescapeDataString(key))));
        api.MapPut("settings/{key}", (string key, [FromBody] string value) => s.Run(() =>
        {
            key = Uri.UnescapeDataString(key);
            if (SettingScopes.Of(key) == SettingScope.Machine) return Bad($"'{key}' is a machine setting and is not kept in the catalog.");
            s.Settings[key] = value;
            return NoContent;
        }));

        // --- clients ------------------------------------------------------------------------
        api.MapGet("clients", () => s.Run(() => s.LiveRows(s.Clients).OrderBy(client => client.Name, StringComparer.CurrentCultureIgnoreCase).ToList()));
        api.MapGet("clients/count", () => s.Run(() => s.Clients.Values.Count(Live)));
        api.MapGet("clients/reference-counts", () => s.Run(() => new ClientReferenceCounts(
            s.LiveRows(s.Projects).Where(project => project.ClientId is not null).GroupBy(project => project.ClientId!.Value).ToDictionary(group => group.Key, group => group.Count()),
            s.LiveRows(s.Shootings).Select(s.ClientOf).OfType<Guid>().GroupBy(id => id).ToDictionary(group => group.Key, group => group.Count()))));
        api.MapGet("clients/{id:guid}", (Guid id) => s.Run(() => s.GetLive(s.Clients, id)));
        api.MapGet("clients/deleted", () => s.Run(() => s.DeletedRows(s.Clients)));
        api.MapPost("clients", ([FromBody] Client client) => s.Run(() => s.Add(s.Clients, client), CatalogArea.Clients));
        api.MapPut("clients/{id:guid}", (Guid id, [FromBody] Client client) => s.Run(() => s.Replace(s.Clients, id, client), CatalogArea.Clients));
        api.MapPut("clients/{id:guid}/active", (Guid id, [FromBody] bool active) => s.Run(() =>
        {
            if (s.GetLive(s.Clients, id) is not { } client) return null;
            client.Active = active;
            Touch(client);
            return NoContent;
        }, CatalogArea.Clients));
        api.MapDelete("clients/{id:guid}", (Guid id) => s.Run(() => s.SoftDelete(s.Get(s.Clients, id)), CatalogArea.Clients, CatalogArea.Projects, CatalogArea.Shootings, CatalogArea.Assets));
        api.MapPost("clients/{id:guid}/restore", (Guid id) => s.Run(() => s.Restore(s.Get(s.Clients, id)), CatalogArea.Clients, CatalogArea.Projects, CatalogArea.Shootings, CatalogArea.Assets));
        api.MapDelete("clients/{id:guid}/purge", (Guid id) => s.Run(() => s.Purge(s.Get(s.Clients, id)), CatalogArea.Clients, CatalogArea.Projects, CatalogArea.Shootings, CatalogArea.Assets));

        // --- projects -----------------------------------------------------------------------
        api.MapGet("projects", () => s.Run(() => s.LiveRows(s.Projects).Select(project => Join(s, project)).OrderBy(project => project.Title, StringComparer.CurrentCultureIgnoreCase).ToList()));
        api.MapGet("projects/count", () => s.Run(() => s.Projects.Values.Count(Live)));
        api.MapGet("projects/{id:guid}", (Guid id) => s.Run(() => s.GetLive(s.Projects, id) is { } project ? Join(s, project) : null));
        api.MapGet("projects/deleted", () => s.Run(() => s.DeletedRows(s.Projects)));
        api.MapPost("projects", ([FromBody] Project project) => s.Run(() => Refs(s, project.ClientId, null) ?? s.Add(s.Projects, Bare(project)), CatalogArea.Projects));
        api.MapPut("projects/{id:guid}", (Guid id, [FromBody] Project project) => s.Run(() => Refs(s, project.ClientId, null) ?? s.Replace(s.Projects, id, Bare(project)), CatalogArea.Projects));
        api.MapDelete("projects/{id:guid}", (Guid id) => s.Run(() => s.SoftDelete(s.Get(s.Projects, id)), CatalogArea.Projects, CatalogArea.Shootings));
        api.MapPost("projects/{id:guid}/restore", (Guid id) => s.Run(() => s.Restore(s.Get(s.Projects, id)), CatalogArea.Projects, CatalogArea.Shootings));
        api.MapDelete("projects/{id:guid}/purge", (Guid id) => s.Run(() => s.Purge(s.Get(s.Projects, id)), CatalogArea.Projects, CatalogArea.Shootings, CatalogArea.Assets));

        // --- shootings ----------------------------------------------------------------------
        api.MapGet("shootings", () => s.Run(() => Shootings(s, s.LiveRows(s.Shootings))));
        api.MapGet("shootings/count", () => s.Run(() => s.Shootings.Values.Count(Live)));
        api.MapGet("shootings/query", (Guid? clientId, Guid? projectId, ShootingState? state, string? productionFrom, string? productionTo) => s.Run(() =>
            Shootings(s, s.LiveRows(s.Shootings).Where(shooting =>
                (clientId is null || s.ClientOf(shooting) == clientId)
                && (projectId is null || shooting.ProjectId == projectId)
                && (state is null || shooting.State == state)
                && (productionFrom is null || shooting.ProductionDate >= ParseDate(productionFrom))
                && (productionTo is null || shooting.ProductionDate <= ParseDate(productionTo))))));
        api.MapGet("shootings/{id:guid}", (Guid id) => s.Run(() => s.GetLive(s.Shootings, id) is { } shooting ? Decorate(s, shooting) : null));
        api.MapGet("shootings/deleted", () => s.Run(() => s.DeletedRows(s.Shootings)));
        api.MapPost("shootings", ([FromBody] Shooting shooting) => s.Run(() => Refs(s, shooting.ClientId, shooting.ProjectId) ?? s.Add(s.Shootings, Bare(shooting)), CatalogArea.Shootings));
        api.MapPost("shootings/ensure-unsorted", (string title) => s.Run(() =>
        {
            // One unsorted shooting for the catalog, belonging to no client and no project.
            if (string.IsNullOrWhiteSpace(title)) return Bad("A title is required.");
            if (!s.LiveRows(s.Shootings).Any(shooting => shooting.Kind == ShootingKind.Unsorted))
                s.Add(s.Shootings, new Shooting { Title = title.Trim(), Kind = ShootingKind.Unsorted, IsGeneral = true });
            return NoContent;
        }, CatalogArea.Shootings));
        api.MapPut("shootings/{id:guid}", (Guid id, [FromBody] Shooting shooting) => s.Run(() =>
            Refs(s, shooting.ClientId, shooting.ProjectId) ?? s.Replace(s.Shootings, id, Bare(shooting), KeepServerFields), CatalogArea.Shootings));
        api.MapPut("shootings/{id:guid}/editing-lock", (Guid id, [FromBody] EditingLock request) => s.Run(() =>
        {
            if (s.GetLive(s.Shootings, id) is not { } shooting) return null;
            var free = shooting.EditingLockOwner is null || shooting.EditingLockOwner == request.Owner;
            if (!free && !request.TakeOver) return false;
            var now = DateTime.UtcNow;
            if (shooting.EditingLockOwner != request.Owner) shooting.EditingLockAcquiredAt = now;
            (shooting.EditingLockOwner, shooting.EditingLockOwnerName, shooting.EditingLockHostId, shooting.EditingLockRenewedAt) = (request.Owner, request.OwnerName, request.HostId, now);
            shooting.LastModified = now;
            return true;
        }, CatalogArea.Shootings));
        api.MapDelete("shootings/{id:guid}/editing-lock/{owner:guid}", (Guid id, Guid owner) => s.Run(() =>
        {
            if (s.GetLive(s.Shootings, id) is not { } shooting) return null;
            if (shooting.EditingLockOwner == owner)
            {
                (shooting.EditingLockOwner, shooting.EditingLockOwnerName, shooting.EditingLockHostId, shooting.EditingLockAcquiredAt, shooting.EditingLockRenewedAt) = (null, null, null, null, null);
                shooting.LastModified = DateTime.UtcNow;
            }

            return NoContent;
        }, CatalogArea.Shootings));
        api.MapPut("shootings/{id:guid}/lightroom-backup", (Guid id, [FromBody] LightroomBackedUp mark) => s.Run(() => Mark(s, id, shooting => shooting.LightroomBackedUpAt = mark.BackedUpAt), CatalogArea.Shootings));
        api.MapPut("shootings/{id:guid}/resolve-backup", (Guid id, [FromBody] ResolveBackedUp mark) => s.Run(() => Mark(s, id, shooting => shooting.ResolveBackedUpAt = mark.BackedUpAt), CatalogArea.Shootings));
        api.MapDelete("shootings/{id:guid}", (Guid id) => s.Run(() => s.SoftDelete(s.Get(s.Shootings, id)), CatalogArea.Shootings));
        api.MapPost("shootings/{id:guid}/restore", (Guid id) => s.Run(() => s.Restore(s.Get(s.Shootings, id)), CatalogArea.Shootings));
        api.MapDelete("shootings/{id:guid}/purge", (Guid id) => s.Run(() => s.Purge(s.Get(s.Shootings, id)), CatalogArea.Shootings, CatalogArea.Assets));
        api.MapGet("shootings/backup-states", (Guid? shootingId, Guid? presentOnHostId) => s.Run(() => s.LiveRows(s.Shootings)
            .Where(shooting => (shooting.Id == shootingId || shootingId is null) && (presentOnHostId is null || s.Presence.ContainsKey((presentOnHostId.Value, shooting.Id))))
            .ToDictionary(shooting => shooting.Id, shooting => BackupState(s, shooting.Id))));
        api.MapGet("shootings/copy-places", () => s.Run(() => s.LiveRows(s.Shootings).ToDictionary(shooting => shooting.Id, shooting =>
        {
            var assets = s.Assets.Values.Where(asset => asset.ShootingId == shooting.Id && asset.TrashedAt is null).Select(asset => asset.Id).ToHashSet();
            return s.Copies.Where(copy => assets.Contains(copy.AssetId)).GroupBy(copy => (copy.Kind, copy.TargetId))
                .Select(place => new CopyPlaceSummary(place.Key.Kind, place.Key.TargetId, place.Count(), 0, assets.Count - place.Select(copy => copy.AssetId).Distinct().Count(), place.Min(copy => copy.VerifiedAt)))
                .ToList();
        })));

        // --- events and licence -------------------------------------------------------------
        api.MapGet("events", (HttpContext context) =>
        {
            var ended = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, lifetime.ApplicationStopping);
            context.Response.RegisterForDispose(ended);
            return TypedResults.ServerSentEvents(s.Listen(ended.Token));
        });

        // The stand-in holds no licence: the read is always refused, so no licence check can pass.
        api.MapGet("licence", () => Results.Text("The stand-in server holds no licence.", statusCode: StatusCodes.Status403Forbidden));
    }

    public static bool IsJpeg(byte[] bytes) => bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;

    /// <summary>400 when a referenced client or project is not in the catalog.</summary>
    private static IResult? Refs(Store s, Guid? clientId, Guid? projectId) =>
        clientId is { } client && s.GetLive(s.Clients, client) is null ? Bad($"There is no client {client}.")
        : projectId is { } project && s.GetLive(s.Projects, project) is null ? Bad($"There is no project {project}.")
        : null;

    private static Project Bare(Project project)
    {
        project.Client = null;
        return project;
    }

    private static Shooting Bare(Shooting shooting)
    {
        (shooting.Client, shooting.Project) = (null, null);
        return shooting;
    }

    /// <summary>What only the server writes on a shooting survives an update sent from an older read.</summary>
    private static void KeepServerFields(Shooting stored, Shooting sent)
    {
        (sent.EditingLockOwner, sent.EditingLockOwnerName, sent.EditingLockAcquiredAt, sent.EditingLockHostId, sent.EditingLockRenewedAt) =
            (stored.EditingLockOwner, stored.EditingLockOwnerName, stored.EditingLockAcquiredAt, stored.EditingLockHostId, stored.EditingLockRenewedAt);
        (sent.LightroomBackedUpAt, sent.ResolveBackedUpAt, sent.MediaPublishedAt) = (stored.LightroomBackedUpAt, stored.ResolveBackedUpAt, stored.MediaPublishedAt);
        sent.DeliveredAt ??= stored.DeliveredAt;
    }

    /// <summary>A server-side mark on a shooting; it keeps the concurrency token, as the client never sends these fields back.</summary>
    public static object? Mark(Store s, Guid id, Action<Shooting> mark)
    {
        if (s.GetLive(s.Shootings, id) is not { } shooting) return null;
        mark(shooting);
        shooting.LastModified = DateTime.UtcNow;
        return NoContent;
    }

    private static List<Shooting> Shootings(Store s, IEnumerable<Shooting> shootings) =>
        shootings.Select(shooting => Decorate(s, shooting)).OrderByDescending(shooting => shooting.ProductionDate ?? shooting.Created).ThenBy(shooting => shooting.Title).ToList();

    /// <summary>Reads answer with the client a project belongs to, as the client strips it before it sends.</summary>
    private static Project Join(Store s, Project project)
    {
        project.Client = project.ClientId is { } clientId ? s.GetLive(s.Clients, clientId) : null;
        return project;
    }

    /// <summary>The last backup times are not stored on the shooting: they are read from its assets' copies.</summary>
    private static Shooting Decorate(Store s, Shooting shooting)
    {
        shooting.Client = shooting.ClientId is { } clientId ? s.GetLive(s.Clients, clientId) : null;
        shooting.Project = shooting.ProjectId is { } projectId && s.GetLive(s.Projects, projectId) is { } project ? Join(s, project) : null;
        var assets = s.Assets.Values.Where(asset => asset.ShootingId == shooting.Id).Select(asset => asset.Id).ToHashSet();
        var copies = s.Copies.Where(copy => assets.Contains(copy.AssetId) && BackupKinds.Contains(copy.Kind)).ToList();
        shooting.LastBackupAt = copies.Count == 0 ? null : copies.Max(copy => copy.VerifiedAt);
        shooting.LastDriveBackupAt = copies.Where(copy => copy.Kind == AssetCopyKind.ArchiveDrive).Select(copy => (DateTime?)copy.VerifiedAt).Max();
        return shooting;
    }

    private static ShootingBackupState BackupState(Store s, Guid shootingId)
    {
        var assets = s.Assets.Values.Where(asset => asset.ShootingId == shootingId && asset.TrashedAt is null).Select(asset => asset.Id).ToList();
        var backedUp = assets.Count(id => s.Copies.Any(copy => copy.AssetId == id && BackupKinds.Contains(copy.Kind)));
        return assets.Count == 0 ? ShootingBackupState.NoAssets
            : backedUp == 0 ? ShootingBackupState.NeverBackedUp
            : backedUp < assets.Count ? ShootingBackupState.Pending
            : ShootingBackupState.BackedUp;
    }
}

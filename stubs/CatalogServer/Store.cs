// Stands in for the ZalviRel Server's catalog database, which is not part of this code: every table
// in memory behind one lock, the server-side stamping, soft delete and the change events.
using System.Net.ServerSentEvents;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Diagnostics;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Collections;
using ZalviRel.Core.Models.Hosts;
using ZalviRel.Core.Models.Materials;
using ZalviRel.Core.Models.Renders;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Work;

namespace ZalviRel.StandIn;

/// <summary>A held work claim: who holds the (kind, shooting) pair, until when, on what lease.</summary>
public sealed record Claim(Guid HostId, DateTime ExpiresAt, TimeSpan Lease);

/// <summary>A purged asset's trace, for the "returning content" question.</summary>
public sealed record Tombstone(string ContentHash, string FileName, DateTime At);

/// <summary>
/// The catalog as this stand-in holds it. One instance per server (a DI singleton); all access goes
/// through <see cref="Run"/>, which holds the lock while the route works and while its answer is
/// serialized, so no answer is read half-written.
/// </summary>
public sealed class Store
{
    private readonly object _gate = new();
    private readonly List<Channel<string>> _listeners = [];
    private readonly TimeSpan _heartbeat;

    public Store(SignIn signIn, IConfiguration configuration)
    {
        _heartbeat = TimeSpan.FromSeconds(Math.Max(1, configuration.GetValue("Events:HeartbeatSeconds", 15)));
        foreach (var account in signIn.Accounts)
        {
            // The user row exists before the first sign-in; that sign-in links the provider id.
            var user = Stamp(new User
            {
                Id = Account.StableId("user:" + User.NormaliseEmail(account.Email)),
                Email = User.NormaliseEmail(account.Email),
                DisplayName = account.DisplayName,
                Role = account.Role,
                DeactivatedAt = account.Active ? null : DateTime.UtcNow,
            });
            Users[user.Id] = user;
        }
    }

    public Dictionary<Guid, User> Users { get; } = [];
    public Dictionary<string, string> Settings { get; } = new(StringComparer.Ordinal);
    public Dictionary<Guid, Client> Clients { get; } = [];
    public Dictionary<Guid, Project> Projects { get; } = [];
    public Dictionary<Guid, Shooting> Shootings { get; } = [];
    public Dictionary<Guid, Asset> Assets { get; } = [];
    public Dictionary<string, Tag> Tags { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<Guid> WithCaptureMetadata { get; } = [];
    public List<AssetCopy> Copies { get; } = [];
    public List<Tombstone> Tombstones { get; } = [];
    public Dictionary<Guid, AssetDerivation> Derivations { get; } = [];
    public Dictionary<Guid, Collection> Collections { get; } = [];
    public Dictionary<Guid, CollectionItem> Items { get; } = [];
    public Dictionary<Guid, UploadAccess> UploadAccess { get; } = [];
    public Dictionary<Guid, UploadItem> UploadItems { get; } = [];
    public Dictionary<Guid, Material> Materials { get; } = [];
    public Dictionary<Guid, RenderOrder> RenderOrders { get; } = [];
    public Dictionary<Guid, ArchiveTarget> ArchiveTargets { get; } = [];
    public Dictionary<Guid, CatalogHost> Hosts { get; } = [];
    public Dictionary<(Guid Host, Guid Shooting), DateTime> Presence { get; } = [];
    public Dictionary<(HostWorkKind Kind, Guid Shooting), Claim> Claims { get; } = [];
    public Dictionary<Guid, WorkRun> Runs { get; } = [];
    public ServerUpdateStatus Update { get; set; } = new(ServerUpdatePhase.Idle);
    public (string RefreshToken, string Account)? Google { get; set; }

    // --- running a route -------------------------------------------------------------------

    /// <summary>
    /// Runs <paramref name="action"/> under the lock. An <see cref="IResult"/> is answered as is;
    /// any other value is serialized in the client's wire format; <c>null</c> is 404. When the
    /// answer is a success, each of <paramref name="changed"/> is announced on the event stream.
    /// </summary>
    public IResult Run(Func<object?> action, params CatalogArea[] changed)
    {
        object? result;
        byte[]? body = null;
        lock (_gate)
        {
            // A malformed filter or value the route parses itself is the caller's mistake: 400.
            try { result = action(); }
            catch (Exception exception) when (exception is FormatException or ArgumentException or OverflowException) { result = Bad(exception.Message); }
            if (result is not (IResult or null)) body = Serialize(result);
        }

        // A refusal answered as false (a lock or claim not taken) changed nothing either.
        var succeeded = result is not (null or false) && (result is not IStatusCodeHttpResult status || status.StatusCode is null or < 400);
        if (succeeded) foreach (var area in changed) Publish(CatalogEvent.ForArea(Sender, area));
        return result as IResult ?? (body is null ? Results.NotFound() : Results.Bytes(body, "application/json"));
    }

    /// <summary>A single Asset is written as the base type, so a Video keeps its "$type" discriminator.</summary>
    public static byte[] Serialize(object value) => value is Asset asset
        ? JsonSerializer.SerializeToUtf8Bytes(asset, CatalogWireFormat.Json)
        : JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), CatalogWireFormat.Json);

    /// <summary>A date as the client writes it ("O"); a local time is brought to UTC, others are taken as given.</summary>
    public static DateTime ParseDate(string text)
    {
        var date = DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
        return date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : date;
    }

    public static IResult NoContent => Results.NoContent();
    public static IResult Conflict(string message) => Results.Text(message, statusCode: StatusCodes.Status409Conflict);
    public static IResult Bad(string message) => Results.Text(message, statusCode: StatusCodes.Status400BadRequest);

    // --- stamping and soft delete ----------------------------------------------------------

    public static T Stamp<T>(T row, DateTime? created = null) where T : BaseType
    {
        if (row.Id == Guid.Empty) row.Id = Guid.NewGuid();
        var now = DateTime.UtcNow;
        (row.Created, row.LastModified, row.ConcurrencyToken) = (created ?? now, now, Guid.NewGuid());
        return row;
    }

    /// <summary>Every write gives the row a new change time and a new concurrency token.</summary>
    public static void Touch(BaseType row)
    {
        row.LastModified = DateTime.UtcNow;
        row.ConcurrencyToken = Guid.NewGuid();
    }

    public static bool Live(object? row) => row is not null and not ISoftDeletable { DeletedAt: not null };

    public object Add<T>(Dictionary<Guid, T> rows, T row) where T : BaseType
    {
        if (row.Id != Guid.Empty && rows.ContainsKey(row.Id)) return Conflict($"A record with id {row.Id} exists already.");
        rows[Stamp(row).Id] = row;
        return row;
    }

    /// <summary>
    /// Replaces a live row with what the client sent, when the client read the current version:
    /// a different concurrency token is a 409. <paramref name="keep"/> copies the fields only the
    /// server writes (locks, backup marks) from the stored row.
    /// </summary>
    public object Replace<T>(Dictionary<Guid, T> rows, Guid id, T row, Action<T, T>? keep = null) where T : BaseType
    {
        if (!rows.TryGetValue(id, out var stored) || !Live(stored)) return Results.NotFound();
        if (row.ConcurrencyToken != stored.ConcurrencyToken) return Conflict("The record was changed by someone else since it was read.");
        row.Id = id;
        if (row is ISoftDeletable deletable) deletable.DeletedAt = null;
        keep?.Invoke(stored, row);
        rows[id] = Stamp(row, stored.Created);
        return row;
    }

    /// <summary>A row and what goes with it: a client's projects and shootings, a project's shootings.</summary>
    public List<BaseType> Tree(BaseType root) => root switch
    {
        Client client => [client, .. Projects.Values.Where(project => project.ClientId == client.Id), .. Shootings.Values.Where(shooting => ClientOf(shooting) == client.Id)],
        Project project => [project, .. Shootings.Values.Where(shooting => shooting.ProjectId == project.Id)],
        _ => [root],
    };

    public object SoftDelete(BaseType? root)
    {
        if (!Live(root)) return Results.NotFound();
        var at = DateTime.UtcNow;
        foreach (var row in Tree(root!).Where(Live))
        {
            ((ISoftDeletable)row).DeletedAt = at;
            Touch(row);
        }

        return NoContent;
    }

    /// <summary>Brings back the row and whatever was deleted together with it (same deletion time).</summary>
    public object Restore(BaseType? root)
    {
        if (root is not ISoftDeletable { DeletedAt: { } at }) return Results.NotFound();
        foreach (var row in Tree(root).Where(row => ((ISoftDeletable)row).DeletedAt == at))
        {
            ((ISoftDeletable)row).DeletedAt = null;
            Touch(row);
        }

        return NoContent;
    }

    /// <summary>Removes a row, deleted or live, and what goes with it for good; answers the assets removed.</summary>
    public object Purge(BaseType? root)
    {
        if (root is null) return Results.NotFound();
        var tree = Tree(root);
        var shootings = tree.OfType<Shooting>().Select(shooting => shooting.Id).ToHashSet();
        var assets = RemoveAssets(Assets.Values.Where(asset => asset.ShootingId is { } id && shootings.Contains(id)).ToList());
        foreach (var row in tree)
        {
            _ = row switch
            {
                Client => Clients.Remove(row.Id),
                Project => Projects.Remove(row.Id),
                _ => Shootings.Remove(row.Id),
            };
        }

        return assets;
    }

    /// <summary>Hard-deletes assets with their copies and gallery items, leaving a tombstone per asset.</summary>
    public List<Asset> RemoveAssets(List<Asset> assets)
    {
        var ids = assets.Select(asset => asset.Id).ToHashSet();
        foreach (var asset in assets)
        {
            Assets.Remove(asset.Id);
            WithCaptureMetadata.Remove(asset.Id);
            Tombstones.Add(new Tombstone(asset.ContentHash, asset.FileName + asset.FileExtension, DateTime.UtcNow));
        }

        Copies.RemoveAll(copy => ids.Contains(copy.AssetId));
        foreach (var item in Items.Values.Where(item => ids.Contains(item.AssetId)).ToList()) Items.Remove(item.Id);
        foreach (var derivation in Derivations.Values.Where(d => ids.Contains(d.SourceAssetId) || ids.Contains(d.DerivedAssetId)).ToList()) Derivations.Remove(derivation.Id);
        return assets;
    }

    // --- lookups shared by the routes -----------------------------------------------------

    public T? Get<T>(Dictionary<Guid, T> rows, Guid id) where T : class => rows.GetValueOrDefault(id);

    public T? GetLive<T>(Dictionary<Guid, T> rows, Guid id) where T : class => rows.GetValueOrDefault(id) is { } row && Live(row) ? row : null;

    public List<T> LiveRows<T>(Dictionary<Guid, T> rows) where T : class => rows.Values.Where(Live).ToList();

    public List<T> DeletedRows<T>(Dictionary<Guid, T> rows) where T : class, ISoftDeletable =>
        rows.Values.Where(row => row.DeletedAt is not null).OrderByDescending(row => row.DeletedAt).ToList();

    /// <summary>A shooting with no client of its own belongs to its project's client.</summary>
    public Guid? ClientOf(Shooting shooting) =>
        shooting.ClientId ?? (shooting.ProjectId is { } project ? Projects.GetValueOrDefault(project)?.ClientId : null);

    /// <summary>An asset is in the library while it is not trashed and its shooting (if any) is not deleted.</summary>
    public bool InLibrary(Asset asset) =>
        asset.TrashedAt is null && (asset.ShootingId is not { } shooting || Live(Shootings.GetValueOrDefault(shooting)));

    // --- events ------------------------------------------------------------------------------

    public const string Sender = "server";

    public void Publish(string payload)
    {
        lock (_listeners) foreach (var listener in _listeners) listener.Writer.TryWrite(payload);
    }

    /// <summary>One listener's stream: a ping at once (so the headers go out), then each change, and a ping whenever it has been quiet.</summary>
    public async IAsyncEnumerable<SseItem<string>> Listen([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var channel = Channel.CreateUnbounded<string>();
        lock (_listeners) _listeners.Add(channel);
        try
        {
            yield return new SseItem<string>("", "ping");
            while (true)
            {
                string? data = null;
                using (var quiet = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    quiet.CancelAfter(_heartbeat);
                    try { data = await channel.Reader.ReadAsync(quiet.Token); }
                    catch (OperationCanceledException) { }
                }

                if (cancellationToken.IsCancellationRequested) yield break;
                yield return data is null ? new SseItem<string>("", "ping") : new SseItem<string>(data);
            }
        }
        finally
        {
            lock (_listeners) _listeners.Remove(channel);
        }
    }

    // --- dump --------------------------------------------------------------------------------

    /// <summary>Everything the catalog holds, as one JSON document (account passwords and tokens stay out).</summary>
    public byte[] Dump(IReadOnlyList<string> objectKeys)
    {
        lock (_gate)
        {
            foreach (var item in Items.Values) item.Asset = null!;
            return Serialize(new
            {
                Format = "zalvirel-standin-catalog/1",
                WrittenAt = DateTime.UtcNow,
                Users = Users.Values, Settings, Clients = Clients.Values, Projects = Projects.Values,
                Shootings = Shootings.Values, Assets = Assets.Values.ToList(), Tags = Tags.Values, WithCaptureMetadata, Copies,
                Tombstones, Derivations = Derivations.Values, Collections = Collections.Values, CollectionItems = Items.Values,
                UploadAccess = UploadAccess.Values, UploadItems = UploadItems.Values, Materials = Materials.Values,
                RenderOrders = RenderOrders.Values, ArchiveTargets = ArchiveTargets.Values, Hosts = Hosts.Values,
                Presence = Presence.Select(entry => new { entry.Key.Host, entry.Key.Shooting, UpdatedAt = entry.Value }),
                Claims = Claims.Select(entry => new { entry.Key.Kind, entry.Key.Shooting, entry.Value.HostId, entry.Value.ExpiresAt }),
                Runs = Runs.Values, Update, GoogleConnected = Google is not null, ObjectKeys = objectKeys,
            });
        }
    }
}

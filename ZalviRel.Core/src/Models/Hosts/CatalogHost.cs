namespace ZalviRel.Core.Models.Hosts;

/// <summary>
/// A computer running ingest against the same host database — the name the rest of the system
/// calls "host" only because "machine" already meant a physical device elsewhere. The
/// catalog-database record of one.
/// </summary>
/// <remarks>
/// <para>
/// Deliberately not <c>AuditContext.HostDisplayName</c>: that is a label stamped onto edits for a
/// human; this is the thing lock ownership, custody, and the literacy service need to point at.
/// Their current references are internal host-model references only — no client, Hub, or network
/// code holds or sends any of them.
/// </para>
/// <para>
/// <c>CatalogVendor</c> selected the host's first-party identity before per-host records existed.
/// A vendor now groups many hosts; legacy label columns still denormalise the
/// clocking name for display.
/// </para>
/// <para>
/// Each <c>CatalogDatabase</c> carries its own id(<c>AppConfig.CatalogInstanceId</c>)
/// because <c>AssetChange</c> spans all of them and sequence numbers are per-database (see
/// that column). The STORAGE name is <c>CatalogInstanceId</c>, deliberately not
/// <c>CatalogDatabaseId</c> — that would be the database naming itself, a category error.
/// Only the property name was ever the doubled-name problem.
/// </para>
/// </remarks>
public class CatalogHost
{
    /// <summary>
    /// A plain Guid with no BaseType; the lock and presence rows point at this id.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>The machine's name, which is what a person is shown when deciding who holds a
    /// lock.</summary>
    public required string Name { get; set; }

    /// <summary>When this host was last recorded — at startup, and again while it runs, since an
    /// afternoon-long session outlasts any single startup's worth of evidence about it. A liveness
    /// check, not an attestation that it is currently running.</summary>
    public DateTime LastSeenAt { get; set; }

    /// <summary>Whether this host's edit application requires the SERVER's discovery database:
    /// when <c>true</c>, discovery here is one-way — the server's discovery
    /// is imported wholesale and nothing of this host's own local discovery ever crosses to it.
    /// Deliberately cleared only by a person drawing discovery horizontally: this host's view is
    /// then taken on trust (typically ingest prebuilt for a client's own network, with no
    /// meaningful discovery of its own to speak of) and its local discovery is allowed to flow
    /// in again — the latch releases only once a horizontal import has actually landed.
    /// Stamped with identity at the shooting's editing lock rather than rewritten on every
    /// discovery pass: the server set it once, so each pass re-deriving it from the locking
    /// host's own flag would overwrite the server's written value with that host's own
    /// "capable" default, recorded locally the first time it ever locked anything.</summary>
    public bool CanRender { get; set; } = false;
}

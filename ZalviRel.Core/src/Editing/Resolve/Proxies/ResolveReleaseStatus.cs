namespace ZalviRel.Core.Editing.Resolve.Proxies;

/// <summary>
/// Release (the Proxies half of the verb): frees the local full copies of
/// fully backed-up originals, preserving their proxies as the offline
/// covers.
/// </summary>
public enum ResolveReleaseStatus
{
    /// <summary>
    /// Local full copies were freed and proxies kept.
    /// </summary>
    Released,

    /// <summary>Target remote check failed: nothing released.</summary>
    NotFullyBackedUp,

    /// <summary>
    /// No local full copy qualified for release.
    /// </summary>
    NothingToRelease,

    /// <summary>Proxies are backed up (local archive or an enabled remote)
    /// but no remote exists to carry a local deletion: the RAW stays local.</summary>
    NoRemoteStorage,

    /// <summary>Originals without a proxy exist: the gallery
    /// grid and the verified timeline depend on every proxy.</summary>
    MissingProxies,

    /// <summary>The project is in use — refused.</summary>
    Locked,

    /// <summary>No Resolve connection.</summary>
    Unavailable
}

namespace ZalviRel.Core.Editing.Resolve.Proxies;

/// <summary>
/// What Project Manager's Delete Original proxy asks of the service: forget what
/// the bridge has adopted from here, open for it again, and answer with what that
/// forgetting released.
///
/// The service owns no media database, so it cannot re-point a clip from
/// proxy-backed to source. The bridge extension does that over Resolve's own
/// scripting API; what this service owns is the record those re-points came from,
/// so the bill travels back under Project Manager's `ProxyStorage` key and Resolve
/// accounts for bytes this service computed rather than guessing a relation
/// between two fields whose units it has never agreed.
/// </summary>
public sealed record ResolveReleaseResult(
    ResolveReleaseStatus Status,
    int FilesDeleted,
    long BytesFreed,
    int WithoutProxy);

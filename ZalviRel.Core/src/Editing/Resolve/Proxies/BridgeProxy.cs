namespace ZalviRel.Core.Editing.Resolve.Proxies;

/// <summary>
/// One adoption pair the bridge sent — Resolve's own filesystem path for a
/// media-pool clip, against our library's file on the same card. Paths stay in
/// Resolve's verbatim form: the service normalises absolute Windows paths, and
/// in-jail relative ones resolve against its shared-mount root, so the produced
/// mapping keys match the indexer character for character on both platforms.
/// </summary>
public sealed record BridgeProxy(string ClipPath, string ProxyPath);

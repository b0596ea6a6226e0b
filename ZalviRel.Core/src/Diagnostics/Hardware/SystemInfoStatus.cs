namespace ZalviRel.Core.Diagnostics.Hardware;

/// <summary>
/// Whether a system-info document could be read for a host.
/// </summary>
public enum SystemInfoStatus
{
    /// <summary>A document exists (stale or fresh — <c>Stale</c> says which).</summary>
    Available,

    /// <summary>No Studio connection: the store is remote, nothing local to read.</summary>
    NotConfigured,

    /// <summary>Remote store configured but the read did not complete.</summary>
    Unreachable
}

namespace ZalviRel.Core.Storage.ResolveProject;

/// <summary>
/// The outcome of comparing the on-site Blackmagic project with the
/// cloud's.
/// </summary>
/// <param name="Status">What it found.</param>
/// <param name="CloudHash">The cloud copy's verified hash (fetch only).</param>
public sealed record ResolveProjectFetchResult(
    ResolveProjectFetchStatus Status,
    string? CloudHash);

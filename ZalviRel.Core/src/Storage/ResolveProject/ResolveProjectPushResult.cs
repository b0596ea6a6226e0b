namespace ZalviRel.Core.Storage.ResolveProject;

/// <summary>
/// The outcome of planting the uploader's cut on the streamer's Resolve.
/// </summary>
/// <param name="Status">What happened.</param>
/// <param name="ProjectFileHash">The hash the project landed with.</param>
/// <param name="Failure">What a planting failure said.</param>
public sealed record ResolveProjectPushResult(
    ResolveProjectPushStatus Status,
    string? ProjectFileHash,
    string? Failure);

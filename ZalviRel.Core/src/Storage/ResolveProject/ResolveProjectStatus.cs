/*
 * Outcomes of fetching and pushing a Resolve project. Each enum's first member is its default
 * value.
 */
namespace ZalviRel.Core.Storage.ResolveProject;

public enum ResolveProjectFetchStatus
{
    NotConfigured,
    NotInCloud,
    Unchanged,
    Fetched
}

public enum ResolveProjectPushStatus
{
    Pushed,
    UpToDate,
    NoManifest,
    NotConfigured,
    Failed,
    Conflict
}

using ZalviRel.Core.Storage.ResolveProject;

namespace ZalviRel.Interfaces.Storage;

/// <summary>
/// Moves a shooting's <c>.drp</c> in and out of the remote — ONE file per shooting, pushed when
/// this Mac's coordinating is being handed to another and pulled when this Mac takes coordinating
/// over. NOT on <see cref="IRemoteStorage"/>: the flow depends on the .drp's own bytes and on
/// Resolve's state, not only on the remote's.
/// </summary>
public interface IResolveProjectTransfer
{
    /// <summary>
    /// Pushes this shooting's .drp to the remote, checking its bytes against
    /// <paramref name="expectedCloudHash"/>.
    /// <para>Throws <c>ResolveStillOpenException</c> when Resolve still answers after the save,
    /// <c>ResolveProjectHashMismatchException</c> when the other Mac's write isn't reflected, and
    /// <c>RemoteUnavailableException</c> when the remote can't be reached — nothing is overwritten
    /// or flagged in any of those cases.</para>
    /// </summary>
    Task<ResolveProjectPushResult> PushResolveProjectAsync(
        Guid shootingId,
        string projectFilePath,
        string relativePath,
        string expectedCloudHash,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetches the remote's .drp when its hash isn't already <paramref name="knownHash"/>
    /// and atomically replaces the local file via .part.
    /// <para>Throws when the remote object hasn't landed yet, so the caller's pull reports a
    /// retryable failure instead of silently keeping a stale file.</para>
    /// </summary>
    Task<ResolveProjectFetchResult> FetchResolveProjectAsync(
        Guid shootingId,
        string projectFilePath,
        string? knownHash,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Overwrites each of <paramref name="relativePaths"/> (shoot-folder–relative) from the
    /// remote. Missing objects are skipped, absent remotes no-op. Returns how many files were
    /// fetched.
    /// </summary>
    Task<int> FetchSideFilesAsync(
        Guid shootingId,
        string shootFolder,
        IReadOnlyCollection<string> relativePaths,
        CancellationToken cancellationToken = default);
}

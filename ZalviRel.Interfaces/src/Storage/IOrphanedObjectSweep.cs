using ZalviRel.Core.Storage.Remote;

namespace ZalviRel.Interfaces.Storage;

/// <summary>
/// Finds and removes objects in a remote that no retained shooting still references — the
/// leftovers a crash or an interrupted upload leaves behind. NOT on <see cref="IRemoteStorage"/>:
/// a sweep is scoped to a project's layout, so it's its own component rather than a creep of
/// the byte-level interface.
///
/// A preview never deletes.
/// </summary>
public interface IOrphanedObjectSweep
{
    /// <summary>False when this remote has nothing that can be swept.</summary>
    bool IsSupported { get; }

    /// <summary>
    /// Scans the remote, scoped to this machine's projects. <paramref name="apply"/> false is a
    /// preview that only counts; true also deletes what it finds.
    /// </summary>
    Task<OrphanedObjectSweepResult> SweepAsync(bool apply, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes the content objects named by hash — but only those that still have NO manifest
    /// pointing at them, re-checked against the remote's live state at delete time.
    /// Failures are skipped and returned as hashes still on the remote.
    /// </summary>
    Task<IReadOnlyCollection<string>> DeletePurgedAsync(IReadOnlyCollection<string> contentHashes, CancellationToken cancellationToken = default);
}

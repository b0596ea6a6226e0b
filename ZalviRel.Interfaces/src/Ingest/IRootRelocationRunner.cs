using ZalviRel.Core.Editing;
using ZalviRel.Core.Ingest.Relocation;

namespace ZalviRel.Interfaces.Ingest;

/// <summary>The single owner of the one storage-root relocation in progress.</summary>
public interface IRootRelocationRunner
{
    /// <summary>The current progress line, or <see cref="WorkingMoveProgress.None"/> when idle.</summary>
    WorkingMoveProgress Current {get;}

    /// <summary>The finished run's result, or null until one completes.</summary>
    RootRelocationResult LastResult {get;}

    /// <summary>One event per progress advance, then one on the terminal state.</summary>
    event Action Changed;

    /// <summary>Starts when none is running; see <see cref="IInventoryRunner.TryStart"/> on threading.</summary>
    bool TryStart(RootKind kind, string targetRoot);

    /// <summary>Requests cancellation between records. Moved or copied records are not rolled back.</summary>
    void Cancel();
}

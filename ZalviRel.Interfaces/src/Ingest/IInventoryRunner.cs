using ZalviRel.Core.Ingest.Inventory;

namespace ZalviRel.Interfaces.Ingest;

/// <summary>The single owner of the one inventory import in progress.</summary>
public interface IInventoryRunner
{
    /// <summary>The current progress line, or <see cref="InventoryImportProgress.None"/> when idle.</summary>
    InventoryImportProgress Current {get;}

    /// <summary>The finished run's result, or null until one completes.</summary>
    InventoryImportResult LastResult {get;}

    /// <summary>One event per progress advance, then one on the terminal state.</summary>
    event Action Changed;

    /// <summary>
    /// Starts an import when none is running. The record job and analysis queue, and so this
    /// runner's progress events, run on threads the caller does not own — marshal to your own
    /// dispatcher in <see cref="Changed"/> (the registry and the cross-thread event convention).
    /// </summary>
    bool TryStart(IReadOnlyList<InventoryImportEntry> entries, bool queueAnalysis = true);

    /// <summary>Requests cancellation. Done shootings are not rolled back.</summary>
    void Cancel();
}

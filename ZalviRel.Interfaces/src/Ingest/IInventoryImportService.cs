using ZalviRel.Core.Ingest.Inventory;

namespace ZalviRel.Interfaces.Ingest;

/// <summary>
/// Records an import inventory — the same transaction, shooting matching and
/// sidecar rules and storage copy as the at-rest path — and records
/// each candidate shooting's result independently, so one failure does not prevent later candidates.
/// </summary>
public interface IInventoryImportService
{
    /// <summary>
    /// Records each entry's shooting separately, so a failure in one does not stop the later
    /// entries; analysis is queued by default.
    /// </summary>
    Task<InventoryImportResult> ImportAsync(
        IReadOnlyList<InventoryImportEntry> entries,
        bool queueAnalysis = true,
        IProgress<InventoryImportProgress> progress = null,
        CancellationToken cancellationToken = default);
}

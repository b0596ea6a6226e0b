using ZalviRel.Core.Ingest.Inventory;
using ZalviRel.Interfaces.Ingest;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Ingest.Inventory;

/// <summary>
/// Runs the one inventory import the application allows at a time in the background, through the
/// inventory import service.
/// </summary>
public sealed class InventoryRunner(IServiceScopeFactory scopes, ILogger<InventoryRunner> logger)
    : BackgroundRun<InventoryImportProgress, InventoryImportResult>(scopes, logger), IInventoryRunner
{
    public bool TryStart(IReadOnlyList<InventoryImportEntry> entries, bool queueAnalysis = true)
    {
        if (entries.Count == 0) return false;
        IReadOnlyList<InventoryImportEntry> batch = [.. entries];
        return TryStart(new InventoryImportProgress(0, batch.Count, null, null, 0, 0), (services, progress, cancellationToken) =>
            services.GetRequiredService<IInventoryImportService>().ImportAsync(batch, queueAnalysis, progress, cancellationToken));
    }
}

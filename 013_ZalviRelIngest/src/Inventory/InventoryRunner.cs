using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Inventory;
using ZalviRel.Interfaces.Ingest;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Ingest.Inventory;

/// <summary>
/// Runs the one inventory import the application allows at a time in the background, through the
/// inventory import service, and tells its listeners how far it got and how it ended.
/// </summary>
public sealed partial class InventoryRunner(IServiceScopeFactory scopes, ILogger<InventoryRunner> logger) : IInventoryRunner
{
    private readonly Lock _gate = new();
    private CancellationTokenSource? _cancellation;

    /// <summary>The running import's progress; null while none runs.</summary>
    public InventoryImportProgress Current { get; private set; } = null!;

    public InventoryImportResult LastResult { get; private set; } = null!;

    public event Action? Changed;

    public bool TryStart(IReadOnlyList<InventoryImportEntry> entries, bool queueAnalysis = true)
    {
        CancellationTokenSource cancellation;
        lock (_gate)
        {
            if (entries.Count == 0 || _cancellation is not null) return false;
            _cancellation = cancellation = new CancellationTokenSource();
            Current = new InventoryImportProgress(0, entries.Count, null, null, 0, 0);
            LastResult = null!;
        }

        Changed?.Invoke();
        _ = Task.Run(() => RunAsync([.. entries], queueAnalysis, cancellation));
        return true;
    }

    public void Cancel()
    {
        lock (_gate) _cancellation?.Cancel();
    }

    private async Task RunAsync(IReadOnlyList<InventoryImportEntry> entries, bool queueAnalysis, CancellationTokenSource cancellation)
    {
        InventoryImportResult result = null!;
        try
        {
            using var scope = scopes.CreateScope();
            result = await scope.ServiceProvider.GetRequiredService<IInventoryImportService>().ImportAsync(
                entries, queueAnalysis, new DelegateProgress<InventoryImportProgress>(progress =>
                {
                    Current = progress;
                    Changed?.Invoke();
                }), cancellation.Token);
        }
        catch (Exception exception)
        {
            LogImportFailed(entries.Count, exception);
        }

        lock (_gate)
        {
            LastResult = result;
            Current = null!;
            _cancellation = null;
        }

        cancellation.Dispose();
        Changed?.Invoke();
    }

    [LoggerMessage(Level = LogLevel.Error, Message = "Importing {Count} inventory folders failed.")]
    private partial void LogImportFailed(int count, Exception exception);
}

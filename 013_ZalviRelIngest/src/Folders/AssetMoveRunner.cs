using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Folders;
using ZalviRel.Interfaces.Ingest;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Ingest.Folders;

/// <summary>
/// Runs the one asset move the application allows at a time in the background, through the
/// shooting folder service, and tells its listeners how far it got and how it ended.
/// </summary>
public sealed partial class AssetMoveRunner(IServiceScopeFactory scopes, ILogger<AssetMoveRunner> logger) : IAssetMoveRunner
{
    private readonly Lock _gate = new();
    private CancellationTokenSource? _cancellation;

    /// <summary>The running move's progress; null while no move runs.</summary>
    public AssetMoveProgress Current { get; private set; } = null!;

    public AssetMoveResult LastResult { get; private set; } = null!;

    public Guid? LastShootingId { get; private set; }

    public event Action? Changed;

    public bool TryStart(IReadOnlyCollection<Guid> assetIds, Guid shootingId, string shootingTitle)
    {
        CancellationTokenSource cancellation;
        lock (_gate)
        {
            if (assetIds.Count == 0 || _cancellation is not null) return false;
            _cancellation = cancellation = new CancellationTokenSource();
            Current = new AssetMoveProgress(0, assetIds.Count, shootingTitle);
            LastShootingId = shootingId;
        }

        Changed?.Invoke();
        _ = Task.Run(() => RunAsync([.. assetIds], shootingId, cancellation));
        return true;
    }

    public void Cancel()
    {
        lock (_gate) _cancellation?.Cancel();
    }

    private async Task RunAsync(IReadOnlyCollection<Guid> assetIds, Guid shootingId, CancellationTokenSource cancellation)
    {
        AssetMoveResult result;
        try
        {
            using var scope = scopes.CreateScope();
            result = await scope.ServiceProvider.GetRequiredService<IShootingFolderService>().MoveAssetsToShootingAsync(
                assetIds, shootingId, progress: new DelegateProgress<AssetMoveProgress>(progress =>
                {
                    Current = progress;
                    Changed?.Invoke();
                }), cancellationToken: cancellation.Token);
        }
        catch (Exception exception)
        {
            LogMoveFailed(shootingId, exception);
            result = new AssetMoveResult([], [exception.Message]);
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

    [LoggerMessage(Level = LogLevel.Error, Message = "Moving assets to shooting {ShootingId} failed.")]
    private partial void LogMoveFailed(Guid shootingId, Exception exception);
}

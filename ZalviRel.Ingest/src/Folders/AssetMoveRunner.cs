using ZalviRel.Core.Ingest.Folders;
using ZalviRel.Interfaces.Ingest;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Ingest.Folders;

/// <summary>
/// Runs the one asset move the application allows at a time in the background, through the
/// shooting folder service.
/// </summary>
public sealed class AssetMoveRunner(IServiceScopeFactory scopes, ILogger<AssetMoveRunner> logger)
    : BackgroundRun<AssetMoveProgress, AssetMoveResult>(scopes, logger), IAssetMoveRunner
{
    public Guid? LastShootingId { get; private set; }

    public bool TryStart(IReadOnlyCollection<Guid> assetIds, Guid shootingId, string shootingTitle)
    {
        if (assetIds.Count == 0) return false;
        IReadOnlyCollection<Guid> ids = [.. assetIds];
        return TryStart(new AssetMoveProgress(0, ids.Count, shootingTitle), (services, progress, cancellationToken) =>
            services.GetRequiredService<IShootingFolderService>().MoveAssetsToShootingAsync(
                ids, shootingId, progress: progress, cancellationToken: cancellationToken),
            () => LastShootingId = shootingId);
    }

    protected override AssetMoveResult Failed(Exception exception) => new([], [exception.Message]);
}

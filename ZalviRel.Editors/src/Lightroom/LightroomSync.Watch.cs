using ZalviRel.Core.Editing.Lightroom.Protocol;
using ZalviRel.Core.Editing.Lightroom.Protocol.Answers;
using ZalviRel.Core.Editing.Lightroom.Protocol.Commands;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Editors.Common;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Repositories.Assets;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Editors.Lightroom;

/// <summary>
/// The shootings handed to Lightroom, which the plug-in is asked to watch, and the marks it
/// reports back from them.
/// </summary>
public sealed partial class LightroomSync(ILightroomBridge bridge, ILogger<LightroomSync> logger)
{
    /// <summary>How long a watch command waits for the plug-in before it is given up.</summary>
    private static readonly TimeSpan WatchTimeout = TimeSpan.FromMinutes(2);

    private readonly Lock _lock = new();
    private HashSet<Guid> _watched = [];

    /// <summary>The shootings Lightroom watches: those handed to it this session.</summary>
    public IReadOnlyCollection<Guid> Watched
    {
        get
        {
            using (_lock.EnterScope())
            {
                return [.. _watched];
            }
        }
    }

    /// <summary>Adds the shooting to the watched ones and tells the plug-in the whole list.</summary>
    public void Watch(Guid shootingId)
    {
        IReadOnlyList<Guid> all;
        using (_lock.EnterScope())
        {
            if (!_watched.Add(shootingId))
            {
                return;
            }

            all = [.. _watched];
        }

        _ = SendWatchAsync(all);
    }

    /// <summary>
    /// Writes the marks Lightroom reports into the catalog — pick, rating, label and keywords —
    /// where they differ from it; gives the number of writes.
    /// </summary>
    internal async Task<int> ApplyAsync(IServiceProvider services, LightroomStateReport report, CancellationToken cancellationToken)
    {
        var photos = await services.GetRequiredService<IAssetRepository>()
            .GetByIdsAsync([.. report.Photos.Select(photo => photo.AssetId)], cancellationToken);
        var reported = report.Photos.GroupBy(photo => photo.AssetId).ToDictionary(group => group.Key, group => group.Last());
        AssetMarkWrites writes = new();
        foreach (var asset in photos)
        {
            Collect(writes, asset, reported[asset.Id]);
        }

        await writes.ApplyAsync(services.GetRequiredService<IAssetMarkRepository>(), cancellationToken);
        return writes.Count;
    }

    private static void Collect(AssetMarkWrites writes, Asset asset, LightroomPhotoState state)
    {
        if ((asset.EditorPick ?? EditorPick.None) != state.Pick)
            writes.Pick(state.Pick, asset.Id);
        if ((asset.Rating ?? 0) != state.Rating)
            writes.Rating(state.Rating, asset.Id);
        if (!string.Equals(asset.ColorLabel, state.Label, StringComparison.Ordinal))
            writes.Label(state.Label, asset.Id);
        if (!AssetMarkWrites.SameKeywords(AssetMarkWrites.HumanKeywords(asset), state.Keywords))
            writes.Keywords(asset, state.Keywords);
    }

    private async Task SendWatchAsync(IReadOnlyList<Guid> shootingIds)
    {
        try
        {
            using var timeout = new CancellationTokenSource(WatchTimeout);
            await bridge.SendAsync(LightroomBridgeProtocol.Commands.Watch, new LightroomWatchCommand(shootingIds), timeout.Token);
        }
        catch (OperationCanceledException)
        {
            LogWatchUnanswered(logger, shootingIds.Count);
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Lightroom did not take the list of {Count} watched shootings; the next shooting handed to it sends it again.")]
    private static partial void LogWatchUnanswered(ILogger logger, int count);
}

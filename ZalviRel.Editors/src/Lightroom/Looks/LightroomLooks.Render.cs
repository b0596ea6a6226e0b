using System.Collections.Concurrent;
using System.Text.Json;
using ZalviRel.Core.Editing.Lightroom;
using ZalviRel.Core.Editing.Lightroom.Protocol;
using ZalviRel.Core.Editing.Lightroom.Protocol.Answers;
using ZalviRel.Core.Editing.Lightroom.Protocol.Commands;
using ZalviRel.Core.Editing.Lightroom.Results;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Editors.Lightroom.Catalogs;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZalviRel.Editors.Lightroom.Looks;

/// <summary>
/// Asks Lightroom for the looks of a shooting's pictures that have none: at once where its catalog
/// is the one open, once Lightroom has quit where the person has another open, or in the host
/// work's turn.
/// </summary>
public sealed partial class LightroomLooks : ILightroomLooks, IDisposable
{
    /// <summary>How long a shooting that still owes looks rests before it is taken again.</summary>
    internal static readonly TimeSpan RestPeriod = TimeSpan.FromMinutes(30);

    private readonly ILightroomBridge _bridge;
    private readonly LightroomSync _sync;
    private readonly ILightroomSetup _setup;
    private readonly IServiceScopeFactory _scopes;
    private readonly TimeProvider _time;
    private readonly ILogger<LightroomLooks> _logger;
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _resting = new();
    /// <summary>The shootings whose looks wait for Lightroom to quit.</summary>
    private readonly ConcurrentDictionary<Guid, byte> _afterQuit = new();
    private bool _wasConnected;

    public LightroomLooks(ILightroomBridge bridge, LightroomSync sync, ILightroomSetup setup, IServiceScopeFactory scopes,
        TimeProvider time, ILogger<LightroomLooks> logger)
    {
        _bridge = bridge;
        _sync = sync;
        _setup = setup;
        _scopes = scopes;
        _time = time;
        _logger = logger;
        _wasConnected = bridge.IsConnected;
        bridge.StateChanged += OnBridgeChanged;
    }

    /// <inheritdoc />
    public async Task<LightroomLooksResult> RenderAsync(Guid shootingId, bool switchCatalog, CancellationToken cancellationToken = default)
    {
        if (!_bridge.IsConnected)
            return new(LightroomLooksStatus.NotInstalled);
        if (_bridge.Plugin is not { } plugin || plugin.Protocol < LightroomBridgeProtocol.Version)
            return new(LightroomLooksStatus.PluginOutdated);

        using var scope = _scopes.CreateScope();
        if (await LoadAsync(scope.ServiceProvider, shootingId, prepare: true, cancellationToken) is not { } context)
            return new(LightroomLooksStatus.NotFound);
        if (context.Catalog is null)
            return new(LightroomLooksStatus.NoTemplate);
        if (context.OpenIds.Count == 0)
            return new(LightroomLooksStatus.NothingToRender);
        if (!switchCatalog && plugin.CatalogPath is { Length: > 0 } open && !LibraryRoots.PathsMatch(open, context.Catalog))
            return new(LightroomLooksStatus.OtherCatalogOpen, open);

        _ = SendAsync(context, _stop.Token);
        return new(LightroomLooksStatus.Rendering, context.Catalog);
    }

    /// <inheritdoc />
    public void RenderWhenLightroomQuits(Guid shootingId) => _afterQuit.TryAdd(shootingId, 0);

    /// <inheritdoc />
    public Task RenderInTurnAsync(Guid shootingId, CancellationToken cancellationToken = default)
    {
        // The host work takes a watched shooting that is not resting in its turn.
        _resting.TryRemove(shootingId, out _);
        _sync.Watch(shootingId);
        return Task.CompletedTask;
    }

    /// <summary>Whether the shooting rests after a run that left looks owed.</summary>
    internal bool IsResting(Guid shootingId) =>
        _resting.TryGetValue(shootingId, out var until) && _time.GetUtcNow() < until;

    /// <summary>Lets the shooting rest before the host work takes it again.</summary>
    internal void Rest(Guid shootingId) => _resting[shootingId] = _time.GetUtcNow() + RestPeriod;

    /// <summary>Throws away the throwaway catalogs and their previews that Lightroom does not hold open.</summary>
    internal Task FinishThrowawayAsync(CancellationToken cancellationToken)
    {
        var folder = ThrowawayFolder(_setup.TemplateFolder);
        if (!Directory.Exists(folder) || Directory.EnumerateFiles(folder, "*.lrcat.lock").Any())
            return Task.CompletedTask;

        try
        {
            Directory.Delete(folder, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LogThrowawayKept(_logger, folder, exception);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// One load of a shooting for its looks: its pictures that are here, those of them without a
    /// look, how many looks are owed in all, and the catalog they belong in — made from the
    /// template when <paramref name="prepare"/> is set and there is none.
    /// </summary>
    internal async Task<LooksContext?> LoadAsync(IServiceProvider services, Guid shootingId, bool prepare, CancellationToken cancellationToken)
    {
        if (await services.GetRequiredService<IShootingRepository>().GetByIdAsync(shootingId, cancellationToken) is not { } shooting)
            return null;

        var place = await LightroomEditingService.PlaceAsync(services, shooting, cancellationToken);
        var pictures = LightroomEditingService.Pictures(place.Assets);
        var present = pictures.Where(photo => File.Exists(LightroomEditingService.PathOf(place, photo)))
            .Select(photo => LightroomEditingService.OpenPhoto(place, photo)).ToList();
        var owed = pictures.Where(LightroomLooksWorkHandler.MissesLook).Select(photo => photo.Id).ToHashSet();
        var open = present.Where(photo => owed.Contains(photo.AssetId)).Select(photo => photo.AssetId).ToList();
        return new(shooting, present, open, owed.Count, await CatalogAsync(shooting, place.Folder, prepare, cancellationToken));
    }

    public void Dispose()
    {
        // The container may dispose the one instance under both of its registrations.
        if (_stop.IsCancellationRequested)
            return;
        _bridge.StateChanged -= OnBridgeChanged;
        _stop.Cancel();
        _stop.Dispose();
    }

    /// <summary>
    /// Unsorted's looks are rendered in a throwaway catalog of its own; every other shooting's in
    /// the catalog of its folder.
    /// </summary>
    private async Task<string?> CatalogAsync(Shooting shooting, string folder, bool prepare, CancellationToken cancellationToken)
    {
        var catalog = shooting.Kind == ShootingKind.Unsorted
            ? Path.Combine(ThrowawayFolder(_setup.TemplateFolder), $"{shooting.Id:N}.lrcat")
            : LightroomCatalogFolder.Find(folder);
        if (catalog is not null && File.Exists(catalog))
            return catalog;
        if (!prepare || await _setup.GetTemplateAsync(cancellationToken) is not { } template)
            return null;
        if (catalog is null)
            return LightroomCatalogFile.Create(folder, template.Path);

        Directory.CreateDirectory(Path.GetDirectoryName(catalog)!);
        File.Copy(template.Path, catalog);
        return catalog;
    }

    /// <summary>Queues the open that has Lightroom render the looks, and watches the shooting.</summary>
    private async Task SendAsync(LooksContext context, CancellationToken cancellationToken)
    {
        _sync.Watch(context.Shooting.Id);
        IReadOnlyList<LightroomOpenPhoto> photos = context.Shooting.Kind == ShootingKind.Unsorted
            ? [.. context.Present.Where(photo => context.OpenIds.Contains(photo.AssetId))]
            : context.Present;
        var command = new LightroomOpenCommand(LightroomShooting.From(context.Shooting), photos, context.Catalog!, Show: false, context.OpenIds);
        try
        {
            var answer = (await _bridge.SendAsync(LightroomBridgeProtocol.Commands.Open, command, cancellationToken))
                .Deserialize<LightroomOpenAnswer>(LightroomBridgeProtocol.Json);
            if (answer?.Error is { } error)
                LogRenderFailed(_logger, context.Shooting.Id, error);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The program ends, and the wait for Lightroom with it.
        }
    }

    /// <summary>Once Lightroom has quit, the looks that waited for it go to the next Lightroom that starts.</summary>
    private void OnBridgeChanged()
    {
        var connected = _bridge.IsConnected;
        var quit = _wasConnected && !connected;
        _wasConnected = connected;
        if (!quit)
            return;

        foreach (var shootingId in _afterQuit.Keys)
        {
            if (_afterQuit.TryRemove(shootingId, out _))
                _ = SendAfterQuitAsync(shootingId);
        }
    }

    private async Task SendAfterQuitAsync(Guid shootingId)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            if (await LoadAsync(scope.ServiceProvider, shootingId, prepare: true, _stop.Token) is { Catalog: not null, OpenIds.Count: > 0 } context)
                await SendAsync(context, _stop.Token);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            LogAfterQuitFailed(_logger, shootingId, exception);
        }
    }

    /// <summary>A shooting's pictures as the looks see them.</summary>
    internal sealed record LooksContext(Shooting Shooting, IReadOnlyList<LightroomOpenPhoto> Present, IReadOnlyList<Guid> OpenIds, int Owed, string? Catalog);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Lightroom could not render the looks of shooting {ShootingId}: {Error}")]
    private static partial void LogRenderFailed(ILogger logger, Guid shootingId, string error);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The looks of shooting {ShootingId} could not be handed to Lightroom after it quit.")]
    private static partial void LogAfterQuitFailed(ILogger logger, Guid shootingId, Exception exception);

    [LoggerMessage(Level = LogLevel.Information, Message = "The throwaway Lightroom catalogs in {Folder} could not be removed; the next run tries again.")]
    private static partial void LogThrowawayKept(ILogger logger, string folder, Exception exception);
}

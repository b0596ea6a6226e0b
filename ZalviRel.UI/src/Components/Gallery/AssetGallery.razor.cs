using BlazorBlueprint.Components;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Media;
using ZalviRel.Core.Models;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Storage;
using ZalviRel.Core.Theming;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services;
using ZalviRel.UI.Services.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Asset = ZalviRel.Core.Models.Assets.Asset;

namespace ZalviRel.UI.Components.Gallery;

public partial class AssetGallery : IAsyncDisposable
{
    /// <summary>
    /// Virtualize works on whole batches of this many tiles, and BatchEstimatedHeight is the size
    /// of one batch.
    /// </summary>
    private const int BatchSize = 24;
    // Estimated height of one batch of tiles, handed to the virtualizer.
    private const int BatchEstimatedHeight = 900;

    private readonly Dictionary<string, ThumbnailState> _thumbnails = new();
    private bool _retryScheduled;
    private bool _disposed;

    // ── State ──

    private List<Asset[]> _batches = new();
    private Dictionary<Guid, int> _indexByAssetId = new();
    private int? _lightboxIndex;
    private int _lastViewedIndex;

    // Tile to move the focus to after the next render, e.g. the one the lightbox closed on.
    private Guid? _focusTileAssetId;
    private IJSObjectReference? _focusModule;

    // Shift-clicking a second tile selects the range from this anchor.
    private Guid? _selectionAnchorId;

    [Parameter][EditorRequired] public IReadOnlyList<Asset> Items { get; set; } = Array.Empty<Asset>();
    [Parameter] public bool ShowShootingInfo { get; set; } = true;
    [Parameter] public IReadOnlySet<Guid> SelectedIds { get; set; } = new HashSet<Guid>();
    [Parameter] public IReadOnlyDictionary<Guid, AssetOriginState> Origins { get; set; } = new Dictionary<Guid, AssetOriginState>();
    [Parameter] public string? EmptyText { get; set; }
    [Parameter] public bool FiltersActive { get; set; }
    [Parameter] public bool SelectionMode { get; set; }
    [Parameter] public EventCallback<Guid> OnToggleSelection { get; set; }

    [Inject] private IThumbnailUrlProvider ThumbnailUrls { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private GalleryPreferences Preferences { get; set; } = default!;
    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;

    // The batches are recomputed only when Items really changed, not on every re-render.
    private IReadOnlyList<Asset>? _builtFrom;

    // Detection label counted by the people badge.
    private const string PersonLabel = "person";

    private int TileStep => Preferences.TileStep;

    private string TileSizeStyle =>
        $"--asset-tile-width: {GalleryDefaults.TileWidth(Preferences.TileStep)}";

    internal static string ShootingLine(Asset asset) => asset.Shooting?.Title ?? "—";

    // Long names keep their start and their ending (with the extension) around an ellipsis.
    internal static string DisplayName(Asset asset)
    {
        var name = asset.FileName + asset.FileExtension;
        if (name.Length <= 26)
            return name;

        var tailLength = Math.Min(asset.FileExtension.Length + 6, 13);
        // Example: a 30-character name ending in ".jpg" keeps a 10-character tail and a
        // 15-character head, so with the ellipsis the result is exactly 26 characters.
        return string.Concat(name.AsSpan(0, 26 - tailLength - 1), "…".AsSpan(), name.AsSpan(name.Length - tailLength));
    }

    private AssetOriginState? OriginOf(Asset asset) =>
        Origins.TryGetValue(asset.Id, out var origin) ? origin : null;

    private Task OnTileStepChangedAsync(ChangeEventArgs args) =>
        Preferences.SetTileStepAsync(GalleryDefaults.ParseTileStep(args.Value?.ToString()));

    /// <summary>
    /// Reached only from the view bar, which is rendered only when Items is non-empty. With zero
    /// items the clamp's upper bound would be -1, below its lower bound.
    /// </summary>
    private void OpenFullscreen() => OpenLightbox(Math.Clamp(_lastViewedIndex, 0, Items.Count - 1));

    // ── Lifecycle ──

    protected override void OnParametersSet()
    {
        // Reference equality: a new list with the same contents still triggers a rebuild, while a
        // list changed in place does not.
        if (ReferenceEquals(_builtFrom, Items))
            return;

        // The open index points into the previous list, so its asset id is read before the rebuild
        // replaces it.
        var openAssetId = _lightboxIndex is { } index && _builtFrom is not null && index < _builtFrom.Count
            ? (Guid?)_builtFrom[index].Id : null;

        _builtFrom = Items;
        // Chunk leaves the last batch shorter when the count is not a multiple of BatchSize.
        _batches = [.. Items.Chunk(BatchSize)];
        _indexByAssetId = new Dictionary<Guid, int>(Items.Count);
        for (var i = 0; i < Items.Count; i++)
            _indexByAssetId[Items[i].Id] = i;

        // An open lightbox keeps its asset across a rebuild, whatever the sort did to it.
        _lightboxIndex = FollowOpenAsset(openAssetId, _indexByAssetId);
    }

    /// <summary>Where the open lightbox should now point. Null when the asset left the listing
    /// or there was nothing open, in which case the overlay closes.</summary>
    internal static int? FollowOpenAsset(Guid? openAssetId,
        IReadOnlyDictionary<Guid, int> indexByAssetId) =>
        openAssetId is { } id && indexByAssetId.TryGetValue(id, out var index) ? index : null;

    // ── Badges ──

    private static int? PeopleCount(Asset asset)
        => asset.Detections.Count == 0
            ? null
            : asset.Detections.Count(detection =>
                string.Equals(detection.Label, PersonLabel, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A hash that is absent here has not failed yet and shows its normal image.
    /// </summary>
    private enum ThumbnailState
    {
        /// <summary>Failed once; waiting for the retry delay to pass.</summary>
        RetryDue,
        /// <summary>A new image source has been rendered, but its outcome is not known yet.</summary>
        Retrying,
        NoPreview
    }

    internal static string EmptyMessageKey(bool filtersActive) =>
        filtersActive ? "Assets_Empty" : "Assets_EmptyCatalog";

    internal static string TileId(Guid assetId) => $"asset-tile-{assetId}";

    /// <summary>
    /// An unknown asset yields index 0.
    /// </summary>
    private int GetIndex(Asset asset) => _indexByAssetId.GetValueOrDefault(asset.Id);

    private void OpenLightbox(int index)
    {
        _lightboxIndex = index;
        _lastViewedIndex = index;
    }

    // The lightbox reports its own navigation, so fullscreen reopens on the last shown asset.
    private void OnLightboxIndexChanged(int index)
    {
        _lightboxIndex = index;
        _lastViewedIndex = index;
    }

    private void CloseLightbox()
    {
        // The listing may have shrunk while the lightbox was open. In that case no tile gets the
        // focus.
        if (_lightboxIndex is { } index && index < Items.Count)
        {
            _focusTileAssetId = Items[index].Id;
            _lastViewedIndex = index;
        }
        else
        {
            _focusTileAssetId = null;
        }

        _lightboxIndex = null;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focusTileAssetId is not { } assetId)
            return;

        // Cleared before awaiting, so a render that runs during the import does not focus the tile
        // a second time.
        _focusTileAssetId = null;

        // The module is imported once and reused until disposal.
        _focusModule ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/ZalviRel.UI/lightbox.js");
        await _focusModule.InvokeVoidAsync("focusById", TileId(assetId));
    }

    // The preview source for a grid photo that has none, yet.

    private bool HasNoPreview(string contentHash) =>
        _thumbnails.TryGetValue(contentHash, out var state) && state == ThumbnailState.NoPreview;

    private bool IsWaitingForRetry(string contentHash) =>
        _thumbnails.TryGetValue(contentHash, out var state) && state == ThumbnailState.RetryDue;

    private void OnThumbnailError(string contentHash)
    {
        // A hash already tracked only moves on from Retrying, to NoPreview. Errors in RetryDue or
        // NoPreview change nothing, so each thumbnail gets exactly one retry.
        if (_thumbnails.TryGetValue(contentHash, out var state))
        {
            if (state == ThumbnailState.Retrying)
                _thumbnails[contentHash] = ThumbnailState.NoPreview;
            return;
        }

        _thumbnails[contentHash] = ThumbnailState.RetryDue;

        // One timer serves every failure. Hashes that fail during the delay join the same retry
        // round.
        if (_retryScheduled)
            return;

        _retryScheduled = true;
        // Fire-and-forget, since the error handler does not wait for the delay.
        _ = RetryAfterDelayAsync();
    }

    private async Task RetryAfterDelayAsync()
    {
        await Task.Delay(ThumbnailRetryDelay);
        // The flag is reset before retrying, so failures after this point schedule a new round.
        _retryScheduled = false;

        // A delay that finishes after disposal must not re-render the component.
        if (!_disposed)
            RetryThumbnails();
    }

    // Gives every tile waiting for a retry a fresh attempt at its thumbnail.

    internal void RetryThumbnails()
    {
        // The keys are copied first, because the dictionary is written to inside the loop.
        var retryingHashes = _thumbnails
            .Where(entry => entry.Value == ThumbnailState.RetryDue)
            .Select(entry => entry.Key)
            .ToList();

        // Retrying renders the img again, and its next error marks the hash NoPreview.
        foreach (var contentHash in retryingHashes)
            _thumbnails[contentHash] = ThumbnailState.Retrying;

        // Skips the re-render when nothing was waiting.
        if (retryingHashes.Count > 0)
            StateHasChanged();
    }

    private static readonly TimeSpan ThumbnailRetryDelay = TimeSpan.FromSeconds(20);

    private async Task ToggleSelectionAsync(MouseEventArgs args, Asset asset)
    {
        if (args.ShiftKey
            && _selectionAnchorId is { } anchorId
            && _indexByAssetId.TryGetValue(anchorId, out var anchor))
        {
            var index = GetIndex(asset);

            // The range includes both ends, in either direction. The anchor stays put, so further
            // shift-clicks extend from the same tile.
            for (var i = Math.Min(anchor, index); i <= Math.Max(anchor, index); i++)
            {
                // The callback toggles, so tiles that are already selected are skipped to keep
                // them selected. A shift-range only adds and never deselects.
                if (!SelectedIds.Contains(Items[i].Id))
                    await OnToggleSelection.InvokeAsync(Items[i].Id);
            }

            return;
        }

        _selectionAnchorId = asset.Id;
        await OnToggleSelection.InvokeAsync(asset.Id);
    }

    // ── Keyboard ──
    //
    // The lightbox's previous / next keys, pressed on a tile, move the focus to the
    // neighbouring tile.

    private void OnTileKeyDown(KeyboardEventArgs args, Asset asset)
    {
        if (AssetLightbox.MatchKey(args.Key) is not { } command)
            return;

        switch (command)
        {
            case AssetLightbox.ViewerCommand.Previous:
                FocusTile(GetIndex(asset) - 1);
                break;
            case AssetLightbox.ViewerCommand.Next:
                FocusTile(GetIndex(asset) + 1);
                break;
        }
    }

    private void FocusTile(int index)
    {
        // Focus stops at the first and last tile instead of wrapping around.
        if (index >= 0 && index < Items.Count)
            _focusTileAssetId = Items[index].Id;
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so a pending retry delay sees it.
        _disposed = true;

        if (_focusModule is not null)
        {
            // The connection to the browser may already be gone when the gallery is disposed.
            try
            {
                await _focusModule.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}

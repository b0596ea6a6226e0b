/*
 * Shows a list of assets as a virtualized grid of tiles, each with a lightbox opener and keeper
 * and reject toggles. Whenever parameters are set, Items is split into fixed-size batches and an
 * id-to-position map is rebuilt. The virtualizer renders whole batches rather than single assets,
 * and a tile click uses the map to open the lightbox at that asset's position. Marking writes
 * through the repository first and then updates the asset object in place. Thumbnails that fail to
 * load are remembered by content hash, so later renders draw a type icon instead of the image.
 */
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Models;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.Extensions.Localization;
using ErrorEventArgs = Microsoft.AspNetCore.Components.Web.ErrorEventArgs;

namespace ZalviRel.UI.Components;

public class AssetGallery : ComponentBase
{
    /// <summary>
    /// Assets per virtualized row; the last batch holds the remainder, so 50 items give batches of
    /// 24, 24 and 2.
    /// </summary>
    private const int BatchSize = 24;
    /// <summary>
    /// Estimated pixel height of one whole batch of tiles, not of a single tile, passed to the
    /// virtualizer as its item size.
    /// </summary>
    private const int BatchEstimatedHeight = 900;

    /// <summary>
    /// Content hashes whose thumbnail failed to load; the set is never cleared, so a failure stays
    /// for the life of the component even when Items changes, and it covers every asset with that
    /// hash.
    /// </summary>
    private readonly HashSet<string> _thumbnailFailed = new();
    private List<Asset[]> _batches = new();
    /// <summary>
    /// Maps an asset id to its position in Items; if two assets share an id, the later position
    /// wins because each loop step overwrites the entry.
    /// </summary>
    private Dictionary<Guid, int> _indexByAssetId = new();
    /// <summary>
    /// Position shown in the lightbox, or null while it is closed; the lightbox is rendered only
    /// while this has a value.
    /// </summary>
    private int? _lightboxIndex;

    [Parameter, EditorRequired]
    public IReadOnlyList<Asset> Items { get; set; } = Array.Empty<Asset>();

    [Parameter]
    public string? EmptyText { get; set; }

    [Parameter]
    public bool ShowShootingInfo { get; set; } = true;

    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
    [Inject] private IThumbnailUrlProvider ThumbnailUrls { get; set; } = null!;
    [Inject] private IAssetRepository AssetRepository { get; set; } = null!;

    protected override void OnParametersSet()
    {
        // Rebuilt on every parameter set so the batches and the index map always match the current
        // Items, and the virtualizer receives a new list each time.
        _batches = Items.Chunk(BatchSize).ToList();

        _indexByAssetId = new Dictionary<Guid, int>(Items.Count);
        for (var i = 0; i < Items.Count; i++)
            _indexByAssetId[Items[i].Id] = i;
    }

    /// <summary>
    /// An asset missing from the map yields 0, which opens the lightbox at the first item.
    /// </summary>
    private int GetIndex(Asset asset) => _indexByAssetId.GetValueOrDefault(asset.Id);

    private void OpenLightbox(int index) => _lightboxIndex = index;

    private void OnThumbnailError(string contentHash) => _thumbnailFailed.Add(contentHash);

    /// <summary>
    /// Clicking an active keeper mark clears it; otherwise the click sets Keeper, which also
    /// replaces a Rejected mark.
    /// </summary>
    private Task ToggleKeeperAsync(Asset asset)
        => SetSelectionAsync(
            asset,
            asset.Selection == SelectionState.Keeper ? SelectionState.Unselected : SelectionState.Keeper);

    /// <summary>
    /// Mirrors the keeper toggle: an active reject clears, anything else becomes Rejected.
    /// </summary>
    private Task ToggleRejectedAsync(Asset asset)
        => SetSelectionAsync(
            asset,
            asset.Selection == SelectionState.Rejected ? SelectionState.Unselected : SelectionState.Rejected);

    private async Task SetSelectionAsync(Asset asset, SelectionState selection)
    {
        // The repository call comes first, so if it throws, the asset keeps its old state and the
        // tile does not show a mark that was never stored.
        await AssetRepository.SetSelectionAsync(asset.Id, selection);
        // Changes the shared asset object itself; the event callback's re-render then draws the
        // new button state.
        asset.Selection = selection;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Items.Count == 0)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "grid-empty");
            builder.AddContent(2, EmptyText ?? L["Assets_Empty"].Value);
            builder.CloseElement();
        }
        else
        {
            // Each virtualized item is a whole batch, so rows scroll in and out 24 tiles at a
            // time.
            builder.OpenComponent<Virtualize<Asset[]>>(3);
            builder.AddComponentParameter(4, "Items", _batches);
            builder.AddComponentParameter(5, "ItemSize", (float)BatchEstimatedHeight);
            builder.AddComponentParameter(6, "ItemContent", (RenderFragment<Asset[]>)RenderBatch);
            builder.CloseComponent();
        }

        // Rendered after the grid or the empty text. IndexChanged keeps the open position in step
        // as the lightbox moves, and OnClose clears it, which removes the lightbox on the next
        // render.
        if (_lightboxIndex is int lightboxIndex)
        {
            builder.OpenComponent<AssetLightbox>(68);
            builder.AddComponentParameter(69, "Items", Items);
            builder.AddComponentParameter(70, "Index", lightboxIndex);
            builder.AddComponentParameter(71, "IndexChanged",
                EventCallback.Factory.Create<int>(this, index => { _lightboxIndex = index; }));
            builder.AddComponentParameter(72, "OnClose",
                EventCallback.Factory.Create(this, () => { _lightboxIndex = null; }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Builds one grid block for a batch. Sequence numbers are fixed per code position and repeat
    /// for each asset in the loop, and they are kept apart from the lightbox's numbers from 68 up.
    /// </summary>
    private RenderFragment RenderBatch(Asset[] batch) => batchBuilder =>
    {
        batchBuilder.OpenElement(7, "div");
        batchBuilder.AddAttribute(8, "class", "asset-grid");

        foreach (var asset in batch)
        {
            batchBuilder.OpenElement(9, "div");
            batchBuilder.AddAttribute(10, "class", "asset-tile");

            batchBuilder.OpenElement(11, "button");
            batchBuilder.AddAttribute(12, "class", "asset-thumb-button");
            batchBuilder.AddAttribute(13, "type", "button");
            batchBuilder.AddAttribute(14, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenLightbox(GetIndex(asset))));

            batchBuilder.OpenElement(15, "div");
            batchBuilder.AddAttribute(16, "class", "asset-thumb");
            // After a load failure, a type icon replaces the image. The error callback re-renders
            // the component, so the swap happens right after the failure.
            if (_thumbnailFailed.Contains(asset.ContentHash))
            {
                batchBuilder.OpenComponent<LucideIcon>(17);
                batchBuilder.AddComponentParameter(18, "Name", asset is Video ? "clapperboard" : "image");
                batchBuilder.AddComponentParameter(19, "Size", 32);
                batchBuilder.CloseComponent();
            }
            else
            {
                batchBuilder.OpenElement(20, "img");
                batchBuilder.AddAttribute(21, "src", ThumbnailUrls.GetThumbnailUrl(asset.ContentHash));
                batchBuilder.AddAttribute(22, "alt", asset.FileName + asset.FileExtension);
                batchBuilder.AddAttribute(23, "loading", "lazy");
                batchBuilder.AddAttribute(24, "onerror",
                    EventCallback.Factory.Create<ErrorEventArgs>(this, () => OnThumbnailError(asset.ContentHash)));
                batchBuilder.CloseElement();
            }
            batchBuilder.CloseElement();
            batchBuilder.CloseElement();
            batchBuilder.AddMarkupContent(25, "\n                    ");

            batchBuilder.OpenElement(26, "div");
            batchBuilder.AddAttribute(27, "class", "asset-meta");

            batchBuilder.OpenElement(28, "span");
            batchBuilder.AddAttribute(29, "class", "asset-name");
            batchBuilder.AddAttribute(30, "title", asset.FileName + asset.FileExtension);
            batchBuilder.AddContent(31, asset.FileName);
            batchBuilder.AddContent(32, asset.FileExtension);
            batchBuilder.CloseElement();

            if (ShowShootingInfo)
            {
                batchBuilder.OpenElement(33, "span");
                batchBuilder.AddAttribute(34, "class", "asset-sub");
                // A dash is shown when the asset has no shooting or the shooting has no title.
                batchBuilder.AddContent(35, asset.Shooting?.Title ?? "—");
                batchBuilder.CloseElement();
            }

            batchBuilder.OpenElement(36, "div");
            batchBuilder.AddAttribute(37, "class", "asset-badges");
            batchBuilder.OpenComponent<BbBadge>(38);
            // Videos get the default badge variant, and all other assets get the secondary one.
            batchBuilder.AddComponentParameter(39, "Variant", asset is Video ? BadgeVariant.Default : BadgeVariant.Secondary);
            batchBuilder.AddAttribute(40, "ChildContent", (RenderFragment)(badgeBuilder =>
                badgeBuilder.AddContent(41, asset is Video ? L["Assets_TypeVideo"].Value : L["Assets_TypePhoto"].Value)));
            batchBuilder.CloseComponent();
            // The edited badge appears only when an edited content hash is set.
            if (asset.EditedContentHash != null)
            {
                batchBuilder.OpenComponent<BbBadge>(42);
                batchBuilder.AddComponentParameter(43, "Variant", BadgeVariant.Secondary);
                batchBuilder.AddAttribute(44, "ChildContent", (RenderFragment)(badgeBuilder =>
                    badgeBuilder.AddContent(45, L["Assets_EditedBadge"].Value)));
                batchBuilder.CloseComponent();
            }
            batchBuilder.CloseElement();
            batchBuilder.AddMarkupContent(46, "\n                        ");

            batchBuilder.OpenElement(47, "div");
            batchBuilder.AddAttribute(48, "class", "asset-selection");

            batchBuilder.OpenElement(49, "button");
            batchBuilder.AddAttribute(50, "type", "button");
            // Appending null leaves the base class with a trailing space; the active class is
            // added only while the asset is a Keeper.
            batchBuilder.AddAttribute(51, "class", "asset-selection-button " + (asset.Selection == SelectionState.Keeper ? "asset-selection-active-keeper" : null));
            batchBuilder.AddAttribute(52, "title", L["Assets_MarkKeeper"].Value);
            batchBuilder.AddAttribute(53, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleKeeperAsync(asset)));
            batchBuilder.OpenComponent<LucideIcon>(54);
            batchBuilder.AddComponentParameter(55, "Name", "star");
            batchBuilder.AddComponentParameter(56, "Size", 16);
            batchBuilder.AddComponentParameter(57, "AriaLabel", L["Assets_MarkKeeper"].Value);
            batchBuilder.CloseComponent();
            batchBuilder.CloseElement();
            batchBuilder.AddMarkupContent(58, "\n                            ");

            batchBuilder.OpenElement(59, "button");
            batchBuilder.AddAttribute(60, "type", "button");
            // Same pattern as the keeper button, keyed on Rejected.
            batchBuilder.AddAttribute(61, "class", "asset-selection-button " + (asset.Selection == SelectionState.Rejected ? "asset-selection-active-rejected" : null));
            batchBuilder.AddAttribute(62, "title", L["Assets_MarkRejected"].Value);
            batchBuilder.AddAttribute(63, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleRejectedAsync(asset)));
            batchBuilder.OpenComponent<LucideIcon>(64);
            batchBuilder.AddComponentParameter(65, "Name", "thumbs-down");
            batchBuilder.AddComponentParameter(66, "Size", 16);
            batchBuilder.AddComponentParameter(67, "AriaLabel", L["Assets_MarkRejected"].Value);
            batchBuilder.CloseComponent();
            batchBuilder.CloseElement();

            batchBuilder.CloseElement();
            batchBuilder.CloseElement();
            batchBuilder.CloseElement();
        }

        batchBuilder.CloseElement();
    };
}

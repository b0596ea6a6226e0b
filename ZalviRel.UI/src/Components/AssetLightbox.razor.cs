/*
 * Shows one asset at a time from a list in a modal viewer driven by keyboard, wheel and pointer
 * input. The parent owns the index: navigation only raises IndexChanged, and OnParametersSet
 * clamps the incoming index and resets zoom, pan and preview state whenever it changes. Zoom is a
 * clamped scale plus a pan offset, rendered through TransformStyle, and panning only runs while
 * zoomed past 100 %. Keep and reject toggles are written to the repository before the in-memory
 * asset is updated.
 */
using BlazorBlueprint.Icons.Lucide.Components;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Models;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Components;

public partial class AssetLightbox : ComponentBase
{
    /// <summary>
    ///     The assets the lightbox navigates through.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public IReadOnlyList<Asset> Items { get; set; } = [];

    /// <summary>
    /// Position of the current asset in Items; OnParametersSet clamps it into the list on every
    /// parameter update.
    /// </summary>
    [Parameter]
    public int Index { get; set; }

    /// <summary>
    /// Raised by NavigateAsync with the requested index; Index is not changed here, so a step only
    /// shows once the parent passes the new value back.
    /// </summary>
    [Parameter]
    public EventCallback<int> IndexChanged { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    [Inject]
    private IThumbnailUrlProvider ThumbnailUrls { get; set; } = default!;

    [Inject]
    private IAssetRepository AssetRepository { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    private Asset Current => Items[Index];

    private bool CurrentIsVideo => Current is Video;

    private void OpenSplitEditor()
    {
        Navigation.NavigateTo($"split/{Current.Id}");
    }

    /// <summary>
    /// An asset counts as edited when it carries an edited content hash; DisplayHash uses that hash
    /// unless the user toggled to the original.
    /// </summary>
    private bool HasEditedVersion => Current.EditedContentHash is not null;

    private bool ShowingEdited => HasEditedVersion && !_showOriginal;

    private string DisplayHash => ShowingEdited ? Current.EditedContentHash! : Current.ContentHash;

    private string CurrentFileName => Current.FileName + Current.FileExtension;

    /// <summary>
    /// Index whose per-asset state was last reset; starting at -1 makes the first OnParametersSet
    /// always reset.
    /// </summary>
    private int _renderedIndex = -1;

    private ElementReference _root;

    // Zoom & pan state for the current asset.
    private double _scale = 1.0;

    private double _panX;

    private double _panY;

    private bool _dragging;

    private double _lastPointerX;

    private double _lastPointerY;

    // The thumbnail stays visible underneath until the preview has loaded, so a slow preview
    // never leaves an empty stage.
    private bool _previewReady;

    private bool _previewFailed;

    private bool _showOriginal;

    private const double MinScale = 1.0;

    private const double MaxScale = 8.0;

    private const double ZoomStep = 1.25;

    private const double DoubleClickScale = 2.5;

    /// <summary>
    /// For example, a scale of 1.5625 renders as "156 %" with a thin space before the sign.
    /// </summary>
    private string ZoomPercent => $"{Math.Round(_scale * 100)}\u2009%";

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator, since CSS does not accept a value
    /// such as 1,25.
    /// </summary>
    private string TransformStyle =>
        $"transform: translate({_panX.ToString(System.Globalization.CultureInfo.InvariantCulture)}px, {_panY.ToString(System.Globalization.CultureInfo.InvariantCulture)}px) scale({_scale.ToString(System.Globalization.CultureInfo.InvariantCulture)})";

    protected override void OnParametersSet()
    {
        // Keep the index inside the list.
        Index = Math.Clamp(Index, 0, Math.Max(0, Items.Count - 1));

        // Reset the per-image state whenever a different asset is shown.
        if (Index != _renderedIndex)
        {
            _renderedIndex = Index;
            ResetView();
            _showOriginal = false;
            _previewFailed = false;
            _previewReady = false;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Focus the dialog so the keyboard handler fires without an extra click.
            await _root.FocusAsync();
        }
    }

    private Task CloseAsync()
    {
        return OnClose.InvokeAsync();
    }

    private async Task NavigateAsync(int index)
    {
        // Out-of-range or unchanged targets are ignored, so ArrowLeft on the first item or
        // ArrowRight on the last does nothing.
        if (index < 0 || index >= Items.Count || index == Index)
        {
            return;
        }

        await IndexChanged.InvokeAsync(index);
    }

    private async Task OnKeyDown(KeyboardEventArgs args)
    {
        // Keys are compared exactly, so upper-case "E", "K" or "R" are not handled.
        switch (args.Key)
        {
            case "Escape":
                await CloseAsync();
                break;
            case "ArrowLeft":
                await NavigateAsync(Index - 1);
                break;
            case "ArrowRight":
                await NavigateAsync(Index + 1);
                break;
            case "+":
            case "=":
                ZoomIn();
                break;
            case "-":
                ZoomOut();
                break;
            case "0":
                ResetView();
                break;
            case "e":
                ToggleEditedVersion();
                break;
            case "k":
                await ToggleKeeperAsync();
                break;
            case "r":
                await ToggleRejectedAsync();
                break;
        }
    }

    private Task ToggleKeeperAsync()
    {
        // On a kept asset this clears the choice to Undecided; on an undecided or rejected asset
        // it sets Keep.
        return SetSelectionAsync(Current.Selection is SelectionState.Keep
            ? SelectionState.Undecided
            : SelectionState.Keep);
    }

    private Task ToggleRejectedAsync()
    {
        return SetSelectionAsync(Current.Selection is SelectionState.Reject
            ? SelectionState.Undecided
            : SelectionState.Reject);
    }

    private async Task SetSelectionAsync(SelectionState selection)
    {
        // The selection is stored first, so if the repository call throws, the shown selection
        // stays as it was.
        await AssetRepository.SetSelectionAsync(Current.Id, selection);
        Current.Selection = selection;
    }

    private void ToggleEditedVersion()
    {
        if (!HasEditedVersion)
        {
            return;
        }

        // Switching versions changes DisplayHash, so the preview load state restarts as for a new
        // asset, while zoom and pan are kept.
        _showOriginal = !_showOriginal;
        _previewFailed = false;
        _previewReady = false;
    }

    private void OnWheel(WheelEventArgs args)
    {
        // A negative DeltaY (wheel up) zooms in, anything else zooms out; from 2.0 that gives 2.5
        // or 1.6.
        SetScale(args.DeltaY < 0 ? _scale * ZoomStep : _scale / ZoomStep);
    }

    private void ZoomIn() => SetScale(_scale * ZoomStep);

    private void ZoomOut() => SetScale(_scale / ZoomStep);

    private void ToggleZoom()
    {
        // Any zoom above 100 % returns to the fitted view; at 100 % it jumps straight to 2.5x.
        if (_scale > MinScale)
        {
            ResetView();
        }
        else
        {
            SetScale(DoubleClickScale);
        }
    }

    private void SetScale(double scale)
    {
        // Zooming out from 1.25 lands on 1.0 and also zeroes the pan; zooming in from 7.0 gives
        // 8.75, which is clamped to 8.
        _scale = Math.Clamp(scale, MinScale, MaxScale);
        if (_scale <= MinScale)
        {
            // Re-centre fully once zoomed back to 100 %.
            _panX = 0;
            _panY = 0;
        }
    }

    private void ResetView()
    {
        _scale = MinScale;
        _panX = 0;
        _panY = 0;
        _dragging = false;
    }

    private void OnPointerDown(PointerEventArgs args)
    {
        // At 100 % the image is centred with nothing to pan, so no drag starts.
        if (_scale <= MinScale)
        {
            return;
        }

        _dragging = true;
        _lastPointerX = args.ClientX;
        _lastPointerY = args.ClientY;
    }

    private void OnPointerMove(PointerEventArgs args)
    {
        if (!_dragging)
        {
            return;
        }

        // A button already released outside the stage would otherwise keep panning, so treat a
        // move with no button held as the drag having ended.
        if ((args.Buttons & 1) == 0)
        {
            _dragging = false;
            return;
        }

        // The pan moves by the pointer delta in screen pixels, independent of the current scale.
        _panX += args.ClientX - _lastPointerX;
        _panY += args.ClientY - _lastPointerY;
        _lastPointerX = args.ClientX;
        _lastPointerY = args.ClientY;
    }

    private void OnPointerUp() => _dragging = false;

    private void OnPreviewLoaded() => _previewReady = true;

    // Fall back to the thumbnail first; if that also fails there is nothing better to show.
    private void OnPreviewError()
    {
        // The first error records the failure and keeps waiting for a load; a second error ends
        // the wait by marking the stage ready.
        if (_previewFailed)
        {
            _previewReady = true;
            return;
        }

        _previewFailed = true;
        _previewReady = false;
    }

    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = default!;
}

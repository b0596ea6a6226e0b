/*
 * Provides a routed Blazor page where a user marks in and out ranges on a video asset and sends
 * them to a split service. When parameters are set, LoadAsync fetches the asset, probes it,
 * enqueues a proxy and subscribes to proxy completion. Once the proxy is ready, the render emits a
 * video element, and OnAfterRenderAsync hands that element to script; script reports the playhead
 * through OnTimeUpdate. SetIn and SetOut copy the playhead into draft marks, AddTake commits them,
 * and RunSplitAsync confirms with the user, calls SplitAsync and navigates back. Displayed times
 * are snapped to keyframes by the probe, while the stored takes keep raw seconds.
 */
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using BlazorBlueprint.Primitives;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Media;
using ZalviRel.Core.Models;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Components;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace ZalviRel.UI.Pages;

/// <summary>
/// Only GUID ids match this route. The component is disposable because it holds a proxy
/// subscription and a .NET object reference that it hands to script.
/// </summary>
[Route("/split/{Id:guid}")]
public class SplitEditor : ComponentBase, IDisposable
{
    /// <summary>
    /// Committed ranges, stored in raw playhead seconds. Snapping is applied only when they are
    /// shown. The list is passed as-is to SplitAsync and is cleared on every load.
    /// </summary>
    private readonly List<SplitSegment> _takes = [];

    /// <summary>
    /// Starts true, so the first render shows the loading indicator before LoadAsync has finished.
    /// </summary>
    private bool _loading = true;
    private Asset? _asset;
    private VideoProbe? _probe;
    /// <summary>
    /// The last state read from ProxyService. It is refreshed only in LoadAsync and in
    /// OnProxyCompleted.
    /// </summary>
    private ProxyState _proxyState;
    private bool _notFound;
    private bool _notVideo;
    private bool _splitting;
    /// <summary>
    /// Archive is the default until the user picks another option in the select. The chosen value
    /// goes to SplitAsync.
    /// </summary>
    private AssetRetention _retention = AssetRetention.Archive;
    private IReadOnlyList<SelectOption<AssetRetention>> _retentionOptions = [];

    /// <summary>
    /// Playhead position in seconds, pushed from script through OnTimeUpdate. It stays 0 until the
    /// first callback arrives.
    /// </summary>
    private double _currentTime;
    /// <summary>
    /// Pending marks that have not yet been committed as a take. Null means the mark is unset.
    /// </summary>
    private double? _inDraft;
    private double? _outDraft;

    private ElementReference _video;
    private ElementReference _timeline;
    /// <summary>
    /// Created lazily and reused across reloads, then disposed in Dispose.
    /// </summary>
    private DotNetObjectReference<SplitEditor>? _selfRef;
    /// <summary>
    /// Guards against registering the video twice, and tells Dispose whether an unregister call is
    /// needed.
    /// </summary>
    private bool _videoRegistered;
    private IDisposable? _proxySubscription;
    /// <summary>
    /// Checked by callbacks that can still arrive from the proxy service or from script after the
    /// component is disposed.
    /// </summary>
    private bool _disposed;

    [Parameter]
    public Guid Id { get; set; }

    [Inject]
    private IAssetRepository AssetRepository { get; set; } = default!;

    [Inject]
    private IVideoSplitService SplitService { get; set; } = default!;

    [Inject]
    private IVideoProxyService ProxyService { get; set; } = default!;

    [Inject]
    private IThumbnailUrlProvider MediaUrls { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private ToastService Toasts { get; set; } = default!;

    [Inject]
    private DialogService Dialogs { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = default!;

    /// <summary>
    /// The retention options are built once, so their labels use the culture that is active at
    /// initialization.
    /// </summary>
    protected override void OnInitialized() =>
        _retentionOptions =
        [
            new SelectOption<AssetRetention>(AssetRetention.Archive, L["Split_RetentionArchive"]),
            new SelectOption<AssetRetention>(AssetRetention.Discard, L["Split_RetentionDiscard"]),
        ];

    /// <summary>
    /// Runs on the first render and again whenever parameters are set, so navigating to another Id
    /// reloads the page state from scratch.
    /// </summary>
    protected override async Task OnParametersSetAsync() => await LoadAsync();

    /// <summary>
    /// Relies on _asset being loaded. OnProxyCompleted checks _asset before reading it, and the URL
    /// properties are read only in the render branch where the asset is present.
    /// </summary>
    private string Hash => _asset!.ContentHash;
    /// <summary>
    /// Zero when there is no probe. BandStyle and Percent treat a zero duration as an empty
    /// timeline.
    /// </summary>
    private double Duration => _probe?.Duration.TotalSeconds ?? 0;
    private bool ProxyReady => _proxyState == ProxyState.Ready;
    private bool ProxyFailed => _proxyState == ProxyState.Failed;

    private string ProxyVideoUrl => MediaUrls.GetProxyUrl(Hash, ProxyArtifact.Videoproxy);
    private string FilmstripUrl => MediaUrls.GetProxyUrl(Hash, ProxyArtifact.Filmstrip);
    private string WaveformUrl => MediaUrls.GetProxyUrl(Hash, ProxyArtifact.Waveform);
    /// <summary>
    /// Mirrors the check in AddTake and drives the Add button's disabled state. For example, in 3.0
    /// and out 3.0 gives false, because out must be strictly greater than in.
    /// </summary>
    private bool CanAddTake => _inDraft is { } @in && _outDraft is { } @out && @out > @in;

    /// <summary>
    /// Points to the owning shooting when the asset has one, and otherwise to the asset list. Both
    /// the back link and a successful split use it.
    /// </summary>
    private string BackUrl => _asset?.ShootingId is { } shootingId
        ? $"shootings/{shootingId}"
        : "assets";

    /// <summary>
    /// Clears takes, marks and flags first, so loading a different Id does not carry takes or
    /// markers over from the previous asset.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        _notFound = false;
        _notVideo = false;
        // A fresh video element will be rendered for the loaded asset, so it has to be registered
        // with script again.
        _videoRegistered = false;
        _takes.Clear();
        _inDraft = null;
        _outDraft = null;

        _asset = await AssetRepository.GetByIdAsync(Id);
        if (_asset is null)
        {
            _notFound = true;
        }
        else if (_asset is not Video)
        {
            _notVideo = true;
        }
        else
        {
            // Only videos are probed. The probe supplies the duration and keyframe times used for
            // display and snapping.
            _probe = await SplitService.ProbeAsync(Id);

            // Queue the proxy regardless of the current state.
            ProxyService.Enqueue(_asset);
            // ??= keeps a single subscription for the component's lifetime, even across reloads.
            // OnProxyCompleted compares the hash against the current asset, so one subscription
            // serves whichever asset is loaded.
            _proxySubscription ??= ProxyService.Subscribe(OnProxyCompleted);
            // Read after enqueueing. Later changes reach the page only through OnProxyCompleted.
            _proxyState = ProxyService.GetState(Hash);
        }

        _loading = false;
    }

    /// <summary>
    /// May be called for any hash, possibly off the render thread. It ignores other assets and
    /// disposed pages, then uses InvokeAsync to reread the state and re-render on the component's
    /// dispatcher, which StateHasChanged requires. The returned task is discarded.
    /// </summary>
    private void OnProxyCompleted(string contentHash)
    {
        if (_disposed || _asset is null || contentHash != Hash)
        {
            return;
        }

        _ = InvokeAsync(() =>
        {
            _proxyState = ProxyService.GetState(Hash);
            StateHasChanged();
        });
    }

    /// <summary>The video element exists only once the proxy is ready — register on the render
    /// that produces it.</summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The flag is set before the await, so a render that happens during the JS call does not
        // register the element a second time.
        if (ProxyReady && !_videoRegistered)
        {
            _videoRegistered = true;
            // The reference given to script is what makes the JSInvokable OnTimeUpdate reachable
            // from the page's script.
            _selfRef ??= DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("zalviRelSplit.register", _video, _selfRef);
        }
    }

    [JSInvokable]
    public void OnTimeUpdate(double seconds)
    {
        if (_disposed)
        {
            return;
        }

        // Re-rendering on every report moves the playhead line and updates the readout.
        _currentTime = seconds;
        StateHasChanged();
    }

    private void SetIn()
    {
        // If the existing out mark is not after the new in, it is cleared, so setting in never
        // leaves out at or before in. For example, with out at 10, setting in at 12 clears out,
        // while setting in at 5 keeps it.
        _inDraft = _currentTime;
        if (_outDraft is { } @out && @out <= _currentTime)
        {
            _outDraft = null;
        }
    }

    /// <summary>
    /// Does not touch the in mark, so the draft can hold out before in. AddTake and CanAddTake
    /// reject that case.
    /// </summary>
    private void SetOut() => _outDraft = _currentTime;

    private void AddTake()
    {
        // Checks again even though the button is disabled through CanAddTake. Overlapping or
        // duplicate takes are accepted.
        if (_inDraft is not { } @in || _outDraft is not { } @out || @out <= @in)
        {
            Toasts.Error(L["Split_InvalidRange"], L["Split_Action"]);
            return;
        }

        _takes.Add(new SplitSegment { InSeconds = @in, OutSeconds = @out });
        // The draft marks are cleared only after a successful commit, so a rejected range stays
        // visible for correction.
        _inDraft = null;
        _outDraft = null;
    }

    private void RemoveTake(int index)
    {
        // Out-of-range indices are ignored, for example a stale click after the list has already
        // shrunk.
        if (index >= 0 && index < _takes.Count)
        {
            _takes.RemoveAt(index);
        }
    }

    /// <summary>
    /// Script computes the seek position from the click X relative to the timeline element.
    /// _currentTime changes only when OnTimeUpdate reports back.
    /// </summary>
    private Task OnTimelineClick(MouseEventArgs args) =>
        JS.InvokeVoidAsync("zalviRelSplit.seekFromClick", _video, _timeline, args.ClientX)
            .AsTask();

    /// <summary>
    /// The _splitting flag rejects re-entry from repeated clicks and also disables the Run button.
    /// If no take was created, the user stays on the page with the takes intact; on success the
    /// page navigates back. Only IO, access and invalid-operation exceptions are caught and
    /// reported as nothing created; other exceptions propagate. The finally block clears the flag
    /// on every exit, including the early returns.
    /// </summary>
    private async Task RunSplitAsync()
    {
        if (_asset is null || _splitting)
        {
            return;
        }

        if (_takes.Count == 0)
        {
            Toasts.Error(L["Split_NeedTake"], L["Split_Action"]);
            return;
        }

        var confirmation = await Dialogs.ConfirmAsync(
            L["Split_ConfirmTitle"],
            L["Split_ConfirmText", _takes.Count]);
        if (!confirmation.Confirmed)
        {
            return;
        }

        _splitting = true;
        try
        {
            var result = await SplitService.SplitAsync(Id, _takes, _retention);

            if (result.SourceUnavailable)
            {
                Toasts.Error(L["Split_SourceUnavailable"], L["Split_Action"]);
                return;
            }

            // Only items with status Created are counted, and other statuses are not reported
            // separately. Zero created is treated as a failure.
            var createdCount = result.Items.Count(item => item.Status == VideoSplitStatus.Created);
            if (createdCount == 0)
            {
                Toasts.Error(L["Split_ResultNoneCreated"], L["Split_Action"]);
                return;
            }

            Toasts.Success(L["Split_ResultCreated", createdCount], L["Split_Action"]);
            Navigation.NavigateTo(BackUrl);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Toasts.Error(L["Split_ResultNoneCreated"], L["Split_Action"]);
        }
        finally
        {
            _splitting = false;
        }
    }

    /// <summary>
    /// In marks use KeyframeSnap.Previous and out marks use KeyframeSnap.Next. Without a probe, the
    /// raw value is shown. The results are used only for display.
    /// </summary>
    private double SnappedIn(double raw) => _probe?.SnapToKeyframe(raw, KeyframeSnap.Previous) ?? raw;

    private double SnappedOut(double raw) => _probe?.SnapToKeyframe(raw, KeyframeSnap.Next) ?? raw;

    /// <summary>
    /// Turns a time range into CSS percentages of Duration. Left is clamped to 0–100, and width to
    /// what remains after left. For example, with Duration 200 and a range of 50–250, left is 25
    /// and width is clamped from 100 to 75.
    /// </summary>
    private string BandStyle(double startSeconds, double endSeconds)
    {
        if (Duration <= 0)
        {
            return "left:0;width:0";
        }

        var left = Math.Clamp(startSeconds / Duration * 100, 0, 100);
        var width = Math.Clamp((endSeconds - startSeconds) / Duration * 100, 0, 100 - left);
        // Uses the invariant culture so the CSS decimal separator stays a dot whatever the UI
        // culture is.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"left:{left:0.###}%;width:{width:0.###}%");
    }

    /// <summary>
    /// For example, with Duration 80, 20 seconds gives "25%", and a third of the duration gives
    /// "33.333%" (at most three decimals).
    /// </summary>
    private string Percent(double seconds) => Duration <= 0
        ? "0%"
        : string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{Math.Clamp(seconds / Duration * 100, 0, 100):0.###}%");

    private static string FormatTime(double seconds)
    {
        // Negative and NaN inputs show as zero instead of being passed to TimeSpan.
        if (seconds < 0 || double.IsNaN(seconds))
        {
            seconds = 0;
        }

        // For example, 75.5 seconds formats as 00:01:15.500.
        return TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss\.fff", System.Globalization.CultureInfo.InvariantCulture);
    }

    public void Dispose()
    {
        // Set first, so callbacks that race with disposal return early.
        _disposed = true;
        _proxySubscription?.Dispose();

        if (_videoRegistered)
        {
            try
            {
                // Fire-and-forget, because Dispose is synchronous. The call is skipped when the
                // element was never registered.
                _ = JS.InvokeVoidAsync("zalviRelSplit.unregister", _video);
            }
            catch (Exception exception) when (exception is JSDisconnectedException or InvalidOperationException)
            {
                // The circuit is already gone; there is nothing left to unregister.
            }
        }

        // Disposed after the unregister call has been issued.
        _selfRef?.Dispose();
    }

    /// <summary>
    /// Hand-built render tree. Sequence numbers are fixed per source position and must stay unique
    /// and unchanged so the diff can match frames. Inside loops, the same numbers repeat for each
    /// item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(2, L["PageTitle_Format", L["Split_Action"].Value].Value)));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "admin-page detail-page");

        builder.OpenElement(6, "a");
        builder.AddAttribute(7, "class", "detail-back");
        builder.AddAttribute(8, "href", BackUrl);
        builder.OpenComponent<LucideIcon>(9);
        builder.AddComponentParameter(10, "Name", "arrow-left");
        builder.AddComponentParameter(11, "Size", 14);
        builder.CloseComponent();
        builder.AddMarkupContent(12, "\n        ");
        builder.AddContent(13, L["Split_Back"].Value);
        builder.CloseElement();

        // The checks run in order: loading first, then not-found, then not-a-video, then the
        // editor. Only one of these branches renders.
        if (_loading)
        {
            builder.OpenComponent<LoadingIndicator>(14);
            builder.CloseComponent();
        }
        else if (_notFound)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "grid-empty");
            builder.AddContent(17, L["Split_NotFound"].Value);
            builder.CloseElement();
        }
        else if (_notVideo)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "grid-empty");
            builder.AddContent(20, L["Split_NotVideo"].Value);
            builder.CloseElement();
        }
        else if (_asset is not null)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "page-header");
            builder.OpenElement(23, "h1");
            // The heading shows the file name followed by its extension.
            builder.AddContent(24, _asset.FileName + _asset.FileExtension);
            builder.CloseElement();
            if (_probe is not null)
            {
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "split-meta");
                builder.OpenElement(27, "span");
                builder.AddContent(28, L["Split_Duration"].Value);
                builder.AddContent(29, ": ");
                builder.AddContent(30, FormatTime(Duration));
                builder.CloseElement();
                builder.AddMarkupContent(31, "\n                    ");
                builder.OpenElement(32, "span");
                builder.AddContent(33, L["Split_KeyframeCount", _probe.KeyframeTimesSeconds.Count].Value);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "split-layout");

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "split-main");
            // The video and timeline exist only when the proxy is ready. Their first appearance is
            // what triggers registration in OnAfterRenderAsync, and the element references are
            // captured during that render.
            if (ProxyReady)
            {
                builder.OpenElement(38, "video");
                builder.AddAttribute(39, "class", "split-video");
                builder.AddAttribute(40, "src", ProxyVideoUrl);
                builder.AddAttribute(41, "controls");
                builder.AddAttribute(42, "preload", "metadata");
                builder.AddElementReferenceCapture(43, value => _video = value);
                builder.CloseElement();

                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "split-timeline");
                builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnTimelineClick));
                builder.AddElementReferenceCapture(47, value => _timeline = value);
                builder.OpenElement(48, "img");
                builder.AddAttribute(49, "class", "split-filmstrip");
                builder.AddAttribute(50, "src", FilmstripUrl);
                builder.AddAttribute(51, "alt", L["Split_FilmstripAlt"].Value);
                builder.AddAttribute(52, "draggable", "false");
                builder.CloseElement();
                builder.AddMarkupContent(53, "\n                        ");
                builder.OpenElement(54, "img");
                builder.AddAttribute(55, "class", "split-waveform");
                builder.AddAttribute(56, "src", WaveformUrl);
                builder.AddAttribute(57, "alt", L["Split_WaveformAlt"].Value);
                builder.AddAttribute(58, "draggable", "false");
                builder.CloseElement();

                // One band per take, positioned with the snapped times. Its tooltip shows the same
                // snapped range.
                foreach (var take in _takes)
                {
                    builder.OpenElement(59, "div");
                    builder.AddAttribute(60, "class", "split-take-band");
                    builder.AddAttribute(61, "style", BandStyle(SnappedIn(take.InSeconds), SnappedOut(take.OutSeconds)));
                    builder.AddAttribute(62, "title", FormatTime(SnappedIn(take.InSeconds)) + " – " + FormatTime(SnappedOut(take.OutSeconds)));
                    builder.CloseElement();
                }

                // Draft markers are drawn snapped the same way as committed takes, so what is
                // shown matches what gets committed.
                if (_inDraft is { } inMarker)
                {
                    builder.OpenElement(63, "div");
                    builder.AddAttribute(64, "class", "split-marker split-marker-in");
                    builder.AddAttribute(65, "style", "left:" + Percent(SnappedIn(inMarker)));
                    builder.CloseElement();
                }

                if (_outDraft is { } outMarker)
                {
                    builder.OpenElement(66, "div");
                    builder.AddAttribute(67, "class", "split-marker split-marker-out");
                    builder.AddAttribute(68, "style", "left:" + Percent(SnappedOut(outMarker)));
                    builder.CloseElement();
                }

                builder.OpenElement(69, "div");
                builder.AddAttribute(70, "class", "split-playhead");
                // The playhead itself is not snapped.
                builder.AddAttribute(71, "style", "left:" + Percent(_currentTime));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(72, "p");
                builder.AddAttribute(73, "class", "split-hint");
                builder.AddContent(74, L["Split_SnapHint"].Value);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(75, "div");
                builder.AddAttribute(76, "class", "split-video split-video-placeholder");
                builder.OpenComponent<LoadingIndicator>(77);
                builder.CloseComponent();
                builder.AddMarkupContent(78, "\n                        ");
                builder.OpenElement(79, "span");
                // Failed and Queued have their own text. Any other state that is not Ready shows
                // the generating text.
                if (ProxyFailed)
                {
                    builder.AddContent(80, L["Split_ProxyFailed"].Value);
                }
                else if (_proxyState == ProxyState.Queued)
                {
                    builder.AddContent(81, L["Split_ProxyQueued"].Value);
                }
                else
                {
                    builder.AddContent(82, L["Split_ProxyGenerating"].Value);
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(83, "\n\n            ");

            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "split-side");

            builder.OpenComponent<BbCard>(86);
            builder.AddAttribute(87, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<BbCardHeader>(88);
                card.AddAttribute(89, "ChildContent", (RenderFragment)(header =>
                {
                    header.OpenComponent<BbCardTitle>(90);
                    header.AddAttribute(91, "ChildContent", (RenderFragment)(title =>
                        title.AddContent(92, L["Split_CurrentTake"].Value)));
                    header.CloseComponent();
                }));
                card.CloseComponent();
                card.AddMarkupContent(93, "\n                    ");
                card.OpenComponent<BbCardContent>(94);
                card.AddAttribute(95, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenElement(96, "div");
                    content.AddAttribute(97, "class", "split-playhead-readout");
                    content.OpenElement(98, "span");
                    content.AddAttribute(99, "class", "split-field-label");
                    content.AddContent(100, L["Split_Playhead"].Value);
                    content.CloseElement();
                    content.AddMarkupContent(101, "\n                            ");
                    content.OpenElement(102, "span");
                    content.AddAttribute(103, "class", "split-time");
                    content.AddContent(104, FormatTime(_currentTime));
                    content.CloseElement();
                    content.CloseElement();
                    content.AddMarkupContent(105, "\n\n                        ");

                    content.OpenElement(106, "div");
                    content.AddAttribute(107, "class", "split-inout");

                    content.OpenElement(108, "div");
                    content.AddAttribute(109, "class", "split-inout-cell");
                    content.OpenElement(110, "span");
                    content.AddAttribute(111, "class", "split-field-label");
                    content.AddContent(112, L["Split_In"].Value);
                    content.CloseElement();
                    content.AddMarkupContent(113, "\n                                ");
                    content.OpenElement(114, "span");
                    content.AddAttribute(115, "class", "split-time");
                    content.AddContent(116, _inDraft is { } inValue ? FormatTime(inValue) : "—");
                    content.CloseElement();
                    if (_inDraft is { } inSnap)
                    {
                        content.OpenElement(117, "span");
                        content.AddAttribute(118, "class", "split-snap");
                        content.AddContent(119, L["Split_Keyframe"].Value);
                        content.AddContent(120, " ");
                        content.AddContent(121, FormatTime(SnappedIn(inSnap)));
                        content.CloseElement();
                    }

                    content.CloseElement();
                    content.AddMarkupContent(122, "\n                            ");

                    content.OpenElement(123, "div");
                    content.AddAttribute(124, "class", "split-inout-cell");
                    content.OpenElement(125, "span");
                    content.AddAttribute(126, "class", "split-field-label");
                    content.AddContent(127, L["Split_Out"].Value);
                    content.CloseElement();
                    content.AddMarkupContent(128, "\n                                ");
                    content.OpenElement(129, "span");
                    content.AddAttribute(130, "class", "split-time");
                    content.AddContent(131, _outDraft is { } outValue ? FormatTime(outValue) : "—");
                    content.CloseElement();
                    if (_outDraft is { } outSnap)
                    {
                        content.OpenElement(132, "span");
                        content.AddAttribute(133, "class", "split-snap");
                        content.AddContent(134, L["Split_Keyframe"].Value);
                        content.AddContent(135, " ");
                        content.AddContent(136, FormatTime(SnappedOut(outSnap)));
                        content.CloseElement();
                    }

                    content.CloseElement();
                    content.CloseElement();
                    content.AddMarkupContent(137, "\n\n                        ");

                    content.OpenElement(138, "div");
                    content.AddAttribute(139, "class", "split-buttons");
                    content.OpenComponent<BbButton>(140);
                    content.AddComponentParameter(141, "Variant", ButtonVariant.Outline);
                    content.AddComponentParameter(142, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SetIn));
                    // Disabled until the proxy is ready, because no playhead is reported before
                    // the video is registered.
                    content.AddComponentParameter(143, "Disabled", !ProxyReady);
                    content.AddAttribute(144, "ChildContent", (RenderFragment)(button =>
                        button.AddContent(145, L["Split_SetIn"].Value)));
                    content.CloseComponent();
                    content.AddMarkupContent(146, "\n                            ");
                    content.OpenComponent<BbButton>(147);
                    content.AddComponentParameter(148, "Variant", ButtonVariant.Outline);
                    content.AddComponentParameter(149, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SetOut));
                    content.AddComponentParameter(150, "Disabled", !ProxyReady);
                    content.AddAttribute(151, "ChildContent", (RenderFragment)(button =>
                        button.AddContent(152, L["Split_SetOut"].Value)));
                    content.CloseComponent();
                    content.AddMarkupContent(153, "\n                            ");
                    content.OpenComponent<BbButton>(154);
                    content.AddComponentParameter(155, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddTake));
                    // Follows CanAddTake, so the button is enabled only for a valid range.
                    content.AddComponentParameter(156, "Disabled", !CanAddTake);
                    content.AddAttribute(157, "ChildContent", (RenderFragment)(button =>
                        button.AddContent(158, L["Split_AddTake"].Value)));
                    content.CloseComponent();
                    content.CloseElement();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(159, "\n\n                ");

            builder.OpenComponent<BbCard>(160);
            builder.AddAttribute(161, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<BbCardHeader>(162);
                card.AddAttribute(163, "ChildContent", (RenderFragment)(header =>
                {
                    header.OpenComponent<BbCardTitle>(164);
                    header.AddAttribute(165, "ChildContent", (RenderFragment)(title =>
                    {
                        title.AddContent(166, L["Split_Takes"].Value);
                        title.AddContent(167, " (");
                        title.AddContent(168, _takes.Count);
                        title.AddContent(169, ")");
                    }));
                    header.CloseComponent();
                }));
                card.CloseComponent();
                card.AddMarkupContent(170, "\n                    ");
                card.OpenComponent<BbCardContent>(171);
                card.AddAttribute(172, "ChildContent", (RenderFragment)(content =>
                {
                    if (_takes.Count == 0)
                    {
                        content.OpenElement(173, "p");
                        content.AddAttribute(174, "class", "split-empty");
                        content.AddContent(175, L["Split_NoTakes"].Value);
                        content.CloseElement();
                        return;
                    }

                    content.OpenElement(176, "ol");
                    content.AddAttribute(177, "class", "split-take-list");
                    for (var i = 0; i < _takes.Count; i++)
                    {
                        // A per-iteration copy, so each remove button's lambda removes its own row
                        // rather than the loop's final index.
                        var index = i;
                        var take = _takes[index];
                        content.OpenElement(178, "li");
                        content.AddAttribute(179, "class", "split-take-item");
                        content.OpenElement(180, "div");
                        content.AddAttribute(181, "class", "split-take-times");
                        content.OpenElement(182, "span");
                        content.AddAttribute(183, "class", "split-time");
                        // The list shows snapped times, while the stored take keeps the raw
                        // values.
                        content.AddContent(184, FormatTime(SnappedIn(take.InSeconds)));
                        content.AddMarkupContent(185, " → ");
                        content.AddContent(186, FormatTime(SnappedOut(take.OutSeconds)));
                        content.CloseElement();
                        content.CloseElement();
                        content.AddMarkupContent(187, "\n                                        ");
                        content.OpenElement(188, "button");
                        content.AddAttribute(189, "class", "split-take-remove");
                        content.AddAttribute(190, "type", "button");
                        content.AddAttribute(191, "title", L["Split_Remove"].Value);
                        content.AddAttribute(192, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveTake(index)));
                        content.OpenComponent<LucideIcon>(193);
                        content.AddComponentParameter(194, "Name", "trash-2");
                        content.AddComponentParameter(195, "Size", 16);
                        content.AddComponentParameter(196, "AriaLabel", L["Split_Remove"].Value);
                        content.CloseComponent();
                        content.CloseElement();
                        content.CloseElement();
                    }

                    content.CloseElement();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(197, "\n\n                ");

            builder.OpenComponent<BbCard>(198);
            builder.AddAttribute(199, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<BbCardContent>(200);
                card.AddAttribute(201, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenElement(202, "div");
                    content.AddAttribute(203, "class", "form-field");
                    content.OpenComponent<BbLabel>(204);
                    content.AddAttribute(205, "ChildContent", (RenderFragment)(label =>
                        label.AddContent(206, L["Split_Retention"].Value)));
                    content.CloseComponent();
                    content.AddMarkupContent(207, "\n                            ");
                    // Two-way binding in Blazor's bind pattern: ValueChanged writes _retention,
                    // and ValueExpression identifies the bound field to the form component.
                    content.OpenComponent<BbFormFieldSelect<AssetRetention>>(208);
                    content.AddComponentParameter(209, "Options", (IEnumerable<SelectOption<AssetRetention>>)_retentionOptions);
                    content.AddComponentParameter(210, "Value", _retention);
                    content.AddComponentParameter(211, "ValueChanged", EventCallback.Factory.Create<AssetRetention>(this, value => _retention = value));
                    content.AddComponentParameter(212, "ValueExpression", (System.Linq.Expressions.Expression<Func<AssetRetention>>)(() => _retention));
                    content.CloseComponent();
                    content.CloseElement();
                    content.AddMarkupContent(213, "\n                        ");
                    content.OpenComponent<BbButton>(214);
                    content.AddComponentParameter(215, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunSplitAsync));
                    // Disabled while a split runs or when there are no takes. RunSplitAsync checks
                    // both conditions again.
                    content.AddComponentParameter(216, "Disabled", _splitting || _takes.Count == 0);
                    content.AddAttribute(217, "ChildContent", (RenderFragment)(button =>
                        button.AddContent(218, (_splitting ? L["Split_Running"] : L["Split_Run"]).Value)));
                    content.CloseComponent();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}

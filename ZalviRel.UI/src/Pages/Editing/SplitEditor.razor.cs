/*
 * Drives a page that splits one video asset into takes. On each parameter change `LoadAsync`
 * clears the editor state and looks up the asset. For a video it probes the source, queues a proxy
 * and subscribes to proxy completion. Once a render happens with the proxy ready, the video
 * element is registered with JavaScript, which then reports playback time through `OnTimeUpdate`.
 * The in and out marks and the takes are built from that time. `RunSplitAsync` asks for
 * confirmation, calls the split service, reports the outcome and navigates back. `DisposeAsync`
 * unsubscribes, unregisters the element and releases the .NET reference.
 */
using BlazorBlueprint.Components;
using BlazorBlueprint.Primitives;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Enums.Media;
using ZalviRel.Core.Media.Videos;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace ZalviRel.UI.Pages.Editing;

/// <summary>The video editor. Take ranges are marked on a proxy of a video asset
/// and the source is then split into those takes.</summary>
[Route("/split/{Id:guid}")]
public partial class SplitEditor : ComponentBase, IAsyncDisposable
{
    [Parameter] public Guid Id { get; set; }

    [Inject] private IAssetRepository AssetRepository { get; set; } = default!;
    [Inject] private IVideoSplitService SplitService { get; set; } = default!;
    [Inject] private IVideoProxyService ProxyService { get; set; } = default!;
    [Inject] private IThumbnailUrlProvider MediaUrls { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private DialogService Dialogs { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;

    private bool _loading = true;
    private Asset? _asset;
    /// <summary>
    /// Dereferences `_asset` without a check, so it is read only on paths where a loaded asset
    /// exists.
    /// </summary>
    private string Hash => _asset!.ContentHash;

    // ── Source + proxy ──────────────────────────────────────────────────────
    private VideoProbe? _probe;
    /// <summary>
    /// This is 0 until a probe exists, and `BandStyle` and `Percent` treat 0 as having no timeline
    /// to place things on.
    /// </summary>
    private double Duration => _probe?.Duration.TotalSeconds ?? 0;

    private ProxyState _proxyState;
    private bool ProxyReady => _proxyState == ProxyState.Ready;
    private bool ProxyFailed => _proxyState == ProxyState.Failed;

    private string ProxyVideoUrl => MediaUrls.GetProxyUrl(Hash, ProxyArtifact.Video);
    private string FilmstripUrl => MediaUrls.GetProxyUrl(Hash, ProxyArtifact.Filmstrip);
    private string WaveformUrl => MediaUrls.GetProxyUrl(Hash, ProxyArtifact.Waveform);

    // ── Editor state ────────────────────────────────────────────────────────
    private bool _notFound;
    /// <summary>The asset is not a video.</summary>
    private bool _notVideo;

    private readonly List<SplitSegment> _takes = [];
    private AssetRetention _retention = AssetRetention.Archived;

    private IReadOnlyList<SelectOption<AssetRetention>> _retentionOptions = [];

    private bool _splitting;

    private double _currentTime;
    /// <summary>In point being marked, if any.</summary>
    private double? _inDraft;
    /// <summary>Out point being marked, if any.</summary>
    private double? _outDraft;

    private ElementReference _video;
    private ElementReference _timeline;
    private DotNetObjectReference<SplitEditor>? _selfRef;
    private bool _videoRegistered;
    private bool _disposed;

    /// <summary>
    /// Applies the same test as `AddTake`: both marks are set and the out is strictly later, so an
    /// in of 4.0 with an out of 4.0 is refused.
    /// </summary>
    private bool CanAddTake => _inDraft is { } i && _outDraft is { } o && o > i;

    private string BackUrl => _asset?.ShootingId is { } sid ? $"shootings/{sid}" : "assets";

    protected override void OnInitialized()
    {
        _retentionOptions =
        [
            new SelectOption<AssetRetention>(AssetRetention.Archived, L["Split_RetentionArchive"]),
            new SelectOption<AssetRetention>(AssetRetention.Discarded, L["Split_RetentionDiscard"]),
        ];
    }

    protected override async Task OnParametersSetAsync()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Every reload starts from cleared marks, takes and flags, so a new `Id` never inherits
        // the previous asset's takes or video registration.
        _loading = true;
        _notFound = false;
        _notVideo = false;
        _videoRegistered = false;
        _takes.Clear();
        _inDraft = null;
        _outDraft = null;

        _asset = await AssetRepository.GetByIdAsync(Id);

        if (_asset is null)
            _notFound = true;
        else if (_asset is not ZalviRel.Core.Models.Assets.Video)
            _notVideo = true;
        else
        {
            // Probe before rendering: the snapped marks need the keyframe list.
            _probe = await SplitService.ProbeAsync(Id);

            ProxyService.Enqueue(_asset);
            // The `??=` keeps a single subscription across reloads, and the callback filters
            // events by the current hash.
            _proxySubscription ??= ProxyService.Subscribe(OnProxyCompleted);
            // The state is read right after queueing, so a proxy that already exists can show as
            // ready at once.
            _proxyState = ProxyService.GetState(Hash);
        }

        _loading = false;
    }

    private IDisposable? _proxySubscription;

    private void OnProxyCompleted(string contentHash)
    {
        // Ignores completions that arrive after disposal, before an asset loads, or for some other
        // content.
        if (_disposed || _asset is null || contentHash != Hash)
            return;

        // The completion may arrive off the renderer's context, so the update is marshalled
        // through `InvokeAsync` and not awaited.
        _ = InvokeAsync(() =>
        {
            _proxyState = ProxyService.GetState(Hash);
            StateHasChanged();
        });
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (ProxyReady && !_videoRegistered)
        {
            // The flag is set before the await, so a render that happens during the JavaScript
            // call does not register a second time.
            _videoRegistered = true;
            // A single reference is reused across reloads and released in `DisposeAsync`.
            _selfRef ??= DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("zalviRelSplit.register", _video, _selfRef);
        }
    }

    [JSInvokable]
    public void OnTimeUpdate(double seconds)
    {
        // JavaScript can still report times after disposal, and those calls are dropped.
        if (_disposed) return;
        _currentTime = seconds;
        StateHasChanged();
    }

    private void SetIn()
    {
        _inDraft = _currentTime;
        // Drops an out mark that would no longer follow the new in: with an out of 10 and a new in
        // of 12, the out is cleared.
        if (_outDraft is { } o && o <= _currentTime)
            _outDraft = null;
    }

    private void SetOut()
    {
        // The in mark is left alone here, so an out before the in is possible and is caught by
        // `AddTake`.
        _outDraft = _currentTime;
    }

    private void AddTake()
    {
        if (_inDraft is not { } i || _outDraft is not { } o || o <= i)
        {
            Toasts.Error(L["Split_InvalidRange"], L["Split_Action"]);
            return;
        }

        // Takes are kept in the order added, and both drafts are cleared so the next take starts
        // fresh.
        _takes.Add(new SplitSegment { InSeconds = i, OutSeconds = o });
        _inDraft = null;
        _outDraft = null;
    }

    private void RemoveTake(int index)
    {
        // An index outside the list is ignored.
        if (index >= 0 && index < _takes.Count)
            _takes.RemoveAt(index);
    }

    private Task OnTimelineClickAsync(MouseEventArgs args)
    {
        // Passes the click's `ClientX` with both elements, so JavaScript can turn the position on
        // the timeline into a seek.
        return JS.InvokeVoidAsync("zalviRelSplit.seekFromClick", _video, _timeline, args.ClientX).AsTask();
    }

    // ── Run ─────────────────────────────────────────────────────────────────

    private async Task RunSplitAsync()
    {
        // `_splitting` blocks a second run while one is in progress.
        if (_asset is null || _splitting)
            return;

        if (_takes.Count == 0)
        {
            Toasts.Error(L["Split_NeedTake"], L["Split_Action"]);
            return;
        }

        // The take count is passed as the format argument of the confirmation text.
        var confirmed = await Dialogs.ConfirmAsync(L["Split_ConfirmTitle"], L["Split_ConfirmText", _takes.Count], new ConfirmDialogOptions
        {
            ConfirmText = L["Split_Action"],
            CancelText = L["Action_Cancel"],
        });
        if (!confirmed.Confirmed)
            return;

        _splitting = true;
        try
        {
            var result = await SplitService.SplitAsync(Id, _takes, _retention);

            if (result.SourceUnavailable)
            {
                Toasts.Error(L["Split_SourceUnavailable"], L["Split_Action"]);
                return;
            }

            // Only items with status Created count as success.
            var created = result.Items.Count(item => item.Status == VideoSplitStatus.Created);

            if (created == 0)
            {
                Toasts.Error(L["Split_ResultNoneCreated"], L["Split_Action"]);
                return;
            }

            if (created < result.Items.Count)
            {
                // A partial run that kept a source meant to be archived or discarded
                // gets its own message.
                var message = result.SourceRetention == AssetRetention.Keep && _retention != AssetRetention.Keep
                    ? L["Split_ResultPartialSourceKept", created, result.Items.Count]
                    : L["Split_ResultPartial", created, result.Items.Count];

                Toasts.Warning(message, L["Split_Action"]);
            }
            else
            {
                Toasts.Success(L["Split_ResultCreated", created], L["Split_Action"]);
            }

            // Navigation happens only when at least one take was created, so on failure the page
            // stays with its takes intact.
            Navigation.NavigateTo(BackUrl);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Toasts.Error(L["Split_ResultNoneCreated"], L["Split_Action"]);
        }
        finally
        {
            // Runs on the early returns as well, so the button is always re-enabled.
            _splitting = false;
        }
    }

    // ── Derived formatting ──────────────────────────────────────────────────

    /// <summary>Where the stream will really cut, for display only. The mark itself is
    /// never moved.</summary>
    private double SnappedIn(double raw) => _probe?.SnapToKeyframe(raw, KeyframeSnap.Floor) ?? raw;
    /// <summary>
    /// With no probe the raw mark is shown, otherwise the out point is snapped with Ceil, as the in
    /// point is with Floor.
    /// </summary>
    private double SnappedOut(double raw) => _probe?.SnapToKeyframe(raw, KeyframeSnap.Ceil) ?? raw;

    private string BandStyle(double startSeconds, double endSeconds)
    {
        if (Duration <= 0)
            return "left:0;width:0";

        var left = Math.Clamp(startSeconds / Duration * 100d, 0d, 100d);
        // The width is capped at what is left after `left`: with a duration of 200, a start of 50
        // and an end of 250 give left 25% and width 75%.
        var width = Math.Clamp((endSeconds - startSeconds) / Duration * 100d, 0d, 100d - left);
        // Invariant culture keeps a dot as the decimal separator in the CSS value.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"left:{left:0.###}%;width:{width:0.###}%");
    }

    private string Percent(double seconds)
    {
        // The negated test also treats a NaN duration as empty.
        if (!(Duration > 0))
            return "0%";
        var value = Math.Clamp(seconds / Duration * 100d, 0d, 100d);
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{value:0.###}%");
    }

    private static string FormatTime(double seconds)
    {
        // `TimeSpan.FromSeconds` throws on NaN, so negative and NaN values become zero, and 75.5
        // formats as 00:01:15.500.
        if (seconds < 0 || double.IsNaN(seconds))
            seconds = 0;
        return TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss\.fff", System.Globalization.CultureInfo.InvariantCulture);
    }

    public async ValueTask DisposeAsync()
    {
        // Set first, so callbacks that arrive during the awaits below return early.
        _disposed = true;
        _proxySubscription?.Dispose();

        if (_videoRegistered)
        {
            try
            {
                // The circuit may already be gone, so those two exception types are swallowed.
                await JS.InvokeVoidAsync("zalviRelSplit.unregister", _video);
            }
            catch (Exception ex) when (ex is JSDisconnectedException or InvalidOperationException)
            {
            }
        }

        // Released last, after JavaScript has dropped its use of the reference.
        _selfRef?.Dispose();
    }
}

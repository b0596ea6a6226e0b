/*
 * Shows one asset of a list full-screen and lets the user step through the list, zoom and pan,
 * switch between the original and an edited version, read capture metadata, see detection boxes,
 * and open the file's folder or an editable copy outside the app. The parent owns the position:
 * navigation only raises IndexChanged, and when the new Index comes back through OnParametersSet,
 * zoom, pan and load flags are reset for that asset. All markup is built by hand in
 * BuildRenderTree from private fields and computed properties, so any handler that flips a field
 * relies on Blazor re-rendering after the event. Panning is handed to a lazily imported JS module
 * that reports the final offset through EndPan. Video proxies come from an optional service whose
 * completion callback re-renders only for the awaited hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using BlazorBlueprint.Icons.Lucide;
using BlazorBlueprint.Icons.Lucide.Components;

using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Enums.Media;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Media;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Storage;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Hosting;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace ZalviRel.UI.Components.Gallery;

// Lightbox: the overlaid viewer. It renders only while Items is non-empty; with an empty list
// it asks the parent to close through the OnClose callback.
// Neighbouring previews are prefetched by rendering hidden <img> elements.
public partial class AssetLightbox : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Scale 1 is the fitted view. Every zoom path goes through SetScale, which clamps to the range
    /// set by MinScale and MaxScale.
    /// </summary>
    private const double MinScale = 1d;
    private const double MaxScale = 8d;
    /// <summary>
    /// The step multiplies or divides the scale. From 1, nine steps give about 7.45 and the tenth
    /// would give about 9.31, which the clamp cuts to 8.
    /// </summary>
    private const double ZoomStep = 1.25;
    /// <summary>
    /// ToggleZoom jumps straight to this scale when the view is at the fitted scale.
    /// </summary>
    private const double DoubleClickScale = 2.5;
    /// <summary>
    /// EditCopyRelativePath inserts this folder next to the source file to hold copies made for
    /// external editing.
    /// </summary>
    private const string OutputFolderName = "Output";

    // Keyboard shortcuts, one table shared by the key handler and the shortcut list — a key
    // added to Display but unhandled (or the reverse) could not disagree, because both read
    // from here.
    public enum ViewerCommand
    {
        ToggleEdited,
        Previous,
        Next,
        ZoomIn,
        ZoomOut,
        ResetView,
        ActualSize,
        ToggleShortcuts,
        Close,
    }

    /// <summary>
    /// Keys holds the KeyboardEventArgs.Key values that trigger the command. Display is the text
    /// shown in the shortcut list and appended to tooltips. LabelKey is the localization key for
    /// the description.
    /// </summary>
    internal sealed record ViewerShortcut(
        ViewerCommand Command,
        string[] Keys,
        string Display,
        string LabelKey);

    /// <summary>
    /// One label and value pair in the capture-details list of the metadata panel.
    /// </summary>
    private sealed record CaptureRow(string Label, string Value);

    /// <summary>
    /// Resolution in pixels. PixelSize only builds one when both sides are positive.
    /// </summary>
    private sealed record FrameSize(int Width, int Height);

    /// <summary>
    /// Row order is the order of the on-screen shortcut list, and it is also the precedence for
    /// MatchKey. ZoomIn is the one command with two keys, so both "+" and "=" zoom in. Each of the
    /// nine commands has exactly one row, which DisplayKey depends on.
    /// </summary>
    internal static readonly ViewerShortcut[] Shortcuts =
    [
        new(ViewerCommand.ToggleEdited, ["e"], "E", "Viewer_ToggleEdited"),
        new(ViewerCommand.Previous, ["ArrowLeft"], "←", "Viewer_Previous"),
        new(ViewerCommand.Next, ["ArrowRight"], "→", "Viewer_Next"),
        new(ViewerCommand.ZoomIn, ["+", "="], "+", "Viewer_ZoomIn"),
        new(ViewerCommand.ZoomOut, ["-"], "-", "Viewer_ZoomOut"),
        new(ViewerCommand.ResetView, ["0"], "0", "Viewer_ZoomReset"),
        new(ViewerCommand.ActualSize, ["z"], "Z", "Viewer_ZoomActual"),
        new(ViewerCommand.ToggleShortcuts, ["?"], "?", "Viewer_ShortcutsTitle"),
        new(ViewerCommand.Close, ["Escape"], "Esc", "Action_Close"),
    ];

    /// <summary>
    /// Element references are captured during rendering. _stage is handed to the pan module. The
    /// button references are focus targets for the Tab wrap-around sentinels.
    /// </summary>
    private ElementReference _stage;
    private ElementReference _firstFocusable;
    private ElementReference _previousButton;
    private ElementReference _nextButton;
    private ElementReference _closeButton;
    /// <summary>
    /// Created on the first pan and reused afterwards. Both are released in DisposeAsync.
    /// </summary>
    private IJSObjectReference _panModule;
    private DotNetObjectReference<AssetLightbox> _selfRef;
    /// <summary>
    /// Set first in DisposeAsync. Late callbacks from the proxy service or from JS check it and
    /// return early.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// _scale and the pan offsets feed TransformStyle. Pan values are in CSS pixels applied before
    /// the scale.
    /// </summary>
    private double _scale = 1d;
    private double _panX;
    private double _panY;
    /// <summary>
    /// True from pointer-down until EndPan or ResetView. While set, the preview gets the dragging
    /// class.
    /// </summary>
    private bool _dragging;
    private bool _actualSize;
    /// <summary>
    /// _previewReady turns true when the full preview loads, or after a second load failure.
    /// _previewFailed turns true after the first failure and switches the image source to the
    /// thumbnail.
    /// </summary>
    private bool _previewReady;
    private bool _previewFailed;
    private bool _audioFailed;
    /// <summary>
    /// When true, the original is shown even if an edited version exists. It is reset to false on
    /// every index change.
    /// </summary>
    private bool _showOriginal;
    private bool _showShortcuts;
    private bool _showDetections;
    private bool _showMetadata;
    /// <summary>
    /// Localization key of the last failed reveal or edit action, shown as an alert in the toolbar.
    /// Null means nothing to report.
    /// </summary>
    private string _actionFailedKey;
    /// <summary>
    /// Starts at -1 so that the first OnParametersSet always counts as a change, because no clamped
    /// Index can equal -1.
    /// </summary>
    private int _renderedIndex = -1;
    /// <summary>
    /// The Asset instance whose AssetTags were last filled from the repository. The comparison is
    /// by reference, so a fresh instance with the same Id is loaded again.
    /// </summary>
    private Asset _keywordsLoadedFrom;
    /// <summary>
    /// Null when no proxy service is registered. Every use goes through a null-conditional access.
    /// </summary>
    private IVideoProxyService _videoProxies;
    private IDisposable _proxySubscription;
    /// <summary>
    /// Content hash of the video whose proxy this viewer is waiting for. Completions for any other
    /// hash are ignored.
    /// </summary>
    private string _awaitedProxyHash;

    [Parameter, EditorRequired]
    public IReadOnlyList<Asset> Items { get; set; } = Array.Empty<Asset>();

    [Parameter]
    public int Index { get; set; }

    [Parameter]
    public EventCallback<int> IndexChanged { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    [Parameter]
    public IReadOnlyDictionary<Guid, AssetOriginState> Origins { get; set; } = new Dictionary<Guid, AssetOriginState>();

    [Inject]
    private IStringLocalizer<Strings> L { get; set; }

    [Inject]
    private IThumbnailUrlProvider ThumbnailUrls { get; set; }

    [Inject]
    private IAssetRepository AssetRepository { get; set; }

    [Inject]
    private ISettingsRepository Settings { get; set; }

    [Inject]
    private IEditorLauncher EditorLauncher { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; }

    [Inject]
    private IJSRuntime JS { get; set; }

    [Inject]
    private ICatalogNotifier Notifier { get; set; }

    [Inject]
    private IServiceProvider Services { get; set; }

    /// <summary>
    /// Needs Items to be non-empty. OnParametersSet clamps Index into range, and the rendering and
    /// action paths check Items.Count before reaching this.
    /// </summary>
    private Asset Current => Items[Index];

    /// <summary>
    /// Null when the parent supplied no origin state for this asset. In that case no origin badge
    /// is rendered.
    /// </summary>
    private AssetOriginState? CurrentOrigin =>
        Origins.TryGetValue(Current.Id, out var origin) ? origin : null;

    private bool CurrentIsVideo => Current is Video;

    private bool CurrentIsAudio => Current is Audio;

    /// <summary>
    /// An edited version exists exactly when AssetDisplay.DevelopedHash returns a hash for the
    /// asset.
    /// </summary>
    private bool HasEditedVersion => AssetDisplay.DevelopedHash(Current) != null;

    private bool ShowingEdited => HasEditedVersion && !_showOriginal;

    /// <summary>
    /// The hash used for every image, thumbnail and poster URL. It is the developed hash while the
    /// edited view is active, and the asset's ContentHash otherwise.
    /// </summary>
    private string DisplayHash => ShowingEdited ? AssetDisplay.DevelopedHash(Current) : Current.ContentHash;

    private string CurrentFileName => Current.FileName + Current.FileExtension;

    /// <summary>
    /// Tints the metadata button with the colour-label swatch. A null style leaves the attribute
    /// out, because Blazor omits attributes whose value is null.
    /// </summary>
    private string ColorLabelButtonStyle
    {
        get
        {
            var label = Current.ColorLabel;
            return string.IsNullOrEmpty(label) ? null : "color: " + ColorLabelDisplay.Swatch(label);
        }
    }

    /// <summary>
    /// In actual-size mode this is a percentage, so a scale of 1.25 shows as 125 followed by a thin
    /// space and a percent sign. Otherwise the scale goes into the localized fit format with at
    /// most two decimals in the current culture, so 1.5625 becomes 1.56.
    /// </summary>
    private string ZoomLabel => InActualSize
        ? $"{Math.Round(_scale * 100d)}\u2009%"
        : L["Viewer_ZoomFitFormat", _scale.ToString("0.##", CultureInfo.CurrentCulture)].Value;

    /// <summary>
    /// A non-positive width or height gives null. That hides the actual-size button and the
    /// detection toggle, and it stops actual-size mode from taking effect.
    /// </summary>
    private FrameSize PixelSize =>
        Current.ResolutionWidth <= 0 || Current.ResolutionHeight <= 0
            ? null
            : new FrameSize(Current.ResolutionWidth, Current.ResolutionHeight);

    /// <summary>
    /// A URL exists only for a video shown as its original whose proxy the service reports as
    /// Ready. Otherwise the stage falls back to the image branches, which also covers edited
    /// videos.
    /// </summary>
    private string VideoProxyUrl
    {
        get
        {
            if (CurrentIsVideo && !ShowingEdited
                && _videoProxies?.GetState(Current.ContentHash) == ProxyState.Ready)
            {
                return ThumbnailUrls.GetProxyUrl(Current.ContentHash, ProxyArtifact.Video);
            }

            return null;
        }
    }

    private string AudioUrl => ThumbnailUrls.GetPreviewUrl(Current.ContentHash) + "?audio";

    /// <summary>
    /// Yields the next asset's hash first and then the previous one's, skipping whichever side is
    /// past the end of the list. At index 0 of 3, only Items[1] is yielded.
    /// </summary>
    private IEnumerable<string> NeighbourPreviewHashes
    {
        get
        {
            if (Index + 1 < Items.Count)
            {
                yield return PreviewHash(Items[Index + 1]);
            }

            if (Index > 0)
            {
                yield return PreviewHash(Items[Index - 1]);
            }
        }
    }

    /// <summary>
    /// Panning is possible when zoomed in or in actual-size mode. At the fitted scale,
    /// OnPointerDownAsync ignores the pointer.
    /// </summary>
    private bool CanPan => InActualSize || _scale > MinScale;

    /// <summary>
    /// The actual-size flag only counts while the current asset has a known pixel size. This keeps
    /// a flag left over from another asset from taking effect for one with no resolution.
    /// </summary>
    private bool InActualSize => _actualSize && PixelSize != null;

    /// <summary>
    /// Uses the invariant culture so that CSS always gets a dot as the decimal separator. For
    /// example, it writes scale(1.5625) rather than a comma form.
    /// </summary>
    private string TransformStyle =>
        string.Create(CultureInfo.InvariantCulture, $"transform: translate({_panX}px, {_panY}px) scale({_scale})");

    /// <summary>
    /// In actual-size mode the element is sized to the file's resolution, and the max limits are
    /// lifted so the browser does not shrink it back to fit. The transform then pans and zooms on
    /// top of that size.
    /// </summary>
    private string ImageStyle
    {
        get
        {
            if (_actualSize && PixelSize is { } size)
            {
                return string.Create(
                    CultureInfo.InvariantCulture,
                    $"width: {size.Width}px; height: {size.Height}px; max-width: none; max-height: none; {TransformStyle}");
            }

            return TransformStyle;
        }
    }

    /// <summary>
    /// Tag names sorted case-insensitively in the current culture. The list is rebuilt on every
    /// read from whatever AssetTags the instance holds at that moment.
    /// </summary>
    private IReadOnlyList<string> KeywordNames =>
    [
        .. Current.AssetTags
            .Select(link => link.Tag.Name)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase),
    ];

    private static string PreviewHash(Asset asset) => AssetDisplay.Hash(asset);

    /// <summary>
    /// SVG attributes need invariant numbers. Svg keeps up to two decimals, so 1000.256 becomes
    /// "1000.26".
    /// </summary>
    private static string Svg(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps one decimal for capture values. For example, an aperture of 2.83 becomes "2.8" and a
    /// focal length of 50.0 becomes "50".
    /// </summary>
    private static string FormatInvariant(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    protected override void OnInitialized()
    {
        // GetService returns null when no proxy service is registered, so proxy support is
        // optional. The subscription is disposed in DisposeAsync.
        _videoProxies = Services.GetService<IVideoProxyService>();
        _proxySubscription = _videoProxies?.Subscribe(OnProxyCompleted);
    }

    /// <summary>
    /// The callback may arrive off the renderer's thread, so the re-render is marshalled through
    /// InvokeAsync. It is fire-and-forget because the callback returns void.
    /// </summary>
    private void OnProxyCompleted(string contentHash)
    {
        if (_disposed || contentHash != _awaitedProxyHash)
        {
            return;
        }

        _ = InvokeAsync(StateHasChanged);
    }

    protected override void OnParametersSet()
    {
        // Keeps Index inside the list without raising IndexChanged. With 5 items and Index 7 the
        // value becomes 4, and with no items it becomes 0.
        Index = Math.Clamp(Index, 0, Math.Max(0, Items.Count - 1));
        // Only a change of index resets the view. A new Items list that keeps the same Index keeps
        // the current zoom, pan and flags.
        if (Index == _renderedIndex)
        {
            return;
        }

        _renderedIndex = Index;
        // Every per-asset flag is cleared here so the new asset starts at the fitted view with the
        // thumbnail placeholder and no stale error message.
        ResetView();
        _showOriginal = false;
        _previewFailed = false;
        _previewReady = false;
        _audioFailed = false;
        _actionFailedKey = null;
        _awaitedProxyHash = null;

        if (Items.Count == 0)
        {
            return;
        }

        // Asks the proxy service to prepare the video and records its hash so that
        // OnProxyCompleted re-renders when that proxy is done.
        if (Current is Video video)
        {
            _awaitedProxyHash = video.ContentHash;
            _videoProxies?.Enqueue(video);
        }
    }

    /// <summary>
    /// Runs after the synchronous OnParametersSet. With an empty list the parent is told to close.
    /// Otherwise keywords are fetched if the metadata panel is already open.
    /// </summary>
    protected override Task OnParametersSetAsync() =>
        Items.Count == 0 ? OnClose.InvokeAsync() : EnsureKeywordsLoadedAsync();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Initial focus goes to the metadata button, which is captured as _firstFocusable.
        // Keyboard shortcuts then work at once, because keydown bubbles up to the dialog
        // container.
        if (firstRender && Items.Count > 0)
        {
            await _firstFocusable.FocusAsync();
        }
    }

    /// <summary>
    /// Disposal can run after the browser connection is gone. Disconnection and invalid-operation
    /// errors from releasing the JS module are swallowed so that disposal completes.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        _proxySubscription?.Dispose();
        _selfRef?.Dispose();

        if (_panModule != null)
        {
            try
            {
                await _panModule.DisposeAsync();
            }
            catch (Exception ex) when (ex is JSDisconnectedException or InvalidOperationException)
            {
            }
        }
    }

    private void OpenSplitEditor()
    {
        // A relative URL, resolved by NavigationManager against the app's base address.
        Navigation.NavigateTo($"split/{Current.Id}");
    }

    /// <summary>
    /// Returns the localization key explaining why reveal or edit is unavailable, or null when both
    /// are allowed. A missing path is checked before the archive location. The same key disables
    /// the buttons and becomes their tooltip.
    /// </summary>
    internal static string RevealBlockedReasonKey(StorageLocation location, string relativePath)
    {
        if (relativePath == null)
        {
            return "Viewer_RevealNoPath";
        }

        return location == StorageLocation.Archive ? "Viewer_RevealArchived" : null;
    }

    /// <summary>The roots the current asset's paths start from: the working root for a working
    /// copy, otherwise the library roots; null when the working root is not set.</summary>
    private async Task<IReadOnlyList<string>> ResolveStorageRootsAsync()
    {
        if (Current.StorageLocation != StorageLocation.Working)
        {
            return await Settings.GetLibraryRootsAsync();
        }

        // A working copy has a single root taken from the WorkingRoot setting. A blank setting
        // gives null, which callers treat as a failed action.
        var working = await Settings.GetValueAsync("WorkingRoot");
        return string.IsNullOrWhiteSpace(working) ? null : [working];
    }

    /// <summary>
    /// Gives the folder that contains the file. For root "D:\Lib" and path "trips\a.jpg" the result
    /// is "D:\Lib\trips". When GetDirectoryName yields null, the root itself is used.
    /// </summary>
    internal static string RevealFolder(string root, string relativePath) =>
        Path.GetDirectoryName(Path.Combine(root, relativePath)) ?? root;

    private async Task RevealAsync()
    {
        _actionFailedKey = null;
        var relativePath = Current.RelativePath;
        // A blocked asset returns silently because its button is disabled and already shows the
        // reason. Only a missing root or a launcher refusal sets the failure message.
        if (relativePath == null || RevealBlockedReasonKey(Current.StorageLocation, relativePath) != null)
        {
            return;
        }

        var roots = await ResolveStorageRootsAsync();
        if (roots == null
            || !EditorLauncher.TryOpen(RevealFolder(LibraryRoots.Holding(roots, relativePath), relativePath)))
        {
            _actionFailedKey = "Viewer_RevealFailed";
        }
    }

    /// <summary>
    /// Places the copy in an Output folder next to the source file and normalizes separators to
    /// forward slashes. For example, "trips\a.jpg" becomes "trips/Output/a.jpg", and "a.jpg", which
    /// has no slash, becomes "Output/a.jpg".
    /// </summary>
    internal static string EditCopyRelativePath(string relativePath)
    {
        var normalized = relativePath.Replace('\\', '/');
        var slash = normalized.LastIndexOf('/');
        var folder = slash < 0 ? string.Empty : normalized.Substring(0, slash + 1);
        return folder + OutputFolderName + "/" + normalized.Substring(slash + 1);
    }

    /// <summary>
    /// The order is: resolve roots, open an existing edited file if one is recorded, otherwise make
    /// or reuse a copy under Output and open that. The edited-path branch runs before the
    /// reveal-block check, so a recorded edited file opens even when the original could not be
    /// revealed.
    /// </summary>
    private async Task EditExternallyAsync()
    {
        _actionFailedKey = null;
        var roots = await ResolveStorageRootsAsync();
        if (roots == null)
        {
            _actionFailedKey = "Viewer_EditExternallyFailed";
            return;
        }

        var editedPath = Current.EditedRelativePath;
        if (!string.IsNullOrEmpty(editedPath))
        {
            OpenForEditing(LibraryRoots.Combine(roots, editedPath));
            return;
        }

        var relativePath = Current.RelativePath;
        if (relativePath == null || RevealBlockedReasonKey(Current.StorageLocation, relativePath) != null)
        {
            return;
        }

        var root = LibraryRoots.Holding(roots, relativePath);
        var targetPath = Path.Combine(root, EditCopyRelativePath(relativePath));
        // An existing copy is reused as it is. A copy is made only the first time, so later edits
        // keep working on the same file.
        if (!File.Exists(targetPath)
            && !await TryCopyForEditingAsync(Path.Combine(root, relativePath), targetPath))
        {
            _actionFailedKey = "Viewer_EditExternallyFailed";
            return;
        }

        OpenForEditing(targetPath);
    }

    /// <summary>
    /// Copies into a uniquely named ".copypart" file and then moves it into place without
    /// overwriting. The target therefore never appears half-written. If the target appeared in the
    /// meantime, the move throws IOException and the copy counts as failed.
    /// </summary>
    private static async Task<bool> TryCopyForEditingAsync(string sourcePath, string targetPath)
    {
        // A version-7 Guid in "N" format (32 hex digits, no dashes) keeps the temporary names of
        // concurrent copies apart.
        var partialPath = $"{targetPath}.{Guid.CreateVersion7():N}.copypart";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            // Uses a 1 MiB buffer with asynchronous I/O. The partial file is opened with
            // FileShare.None, so nothing else can open it while it is being written.
            await using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.Asynchronous))
            await using (var target = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, 1048576, FileOptions.Asynchronous))
            {
                await source.CopyToAsync(target);
            }

            File.Move(partialPath, targetPath, false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try
            {
                File.Delete(partialPath);
            }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
            }

            return false;
        }
    }

    private void OpenForEditing(string path)
    {
        if (!EditorLauncher.TryOpen(path))
        {
            _actionFailedKey = "Viewer_EditExternallyFailed";
        }
    }

    /// <summary>
    /// Does nothing when there is no edited version. Clearing the preview flags makes the other
    /// hash load again with the thumbnail placeholder and one fresh fallback attempt.
    /// </summary>
    private void ToggleEditedVersion()
    {
        if (!HasEditedVersion)
        {
            return;
        }

        _showOriginal = !_showOriginal;
        _previewFailed = false;
        _previewReady = false;
    }

    private Task CloseAsync() => OnClose.InvokeAsync();

    /// <summary>
    /// Ignores targets outside the list and the current index. The component does not change Index
    /// itself; the parent's updated parameter does, and that resets the view in OnParametersSet.
    /// </summary>
    private async Task NavigateAsync(int index)
    {
        if (index < 0 || index >= Items.Count || index == Index)
        {
            return;
        }

        await IndexChanged.InvokeAsync(index);
    }

    /// <summary>
    /// Compares keys with ordinal, case-sensitive equality and returns the first matching row. A
    /// shifted "E" therefore matches nothing, and unknown keys give null.
    /// </summary>
    internal static ViewerCommand? MatchKey(string key)
    {
        foreach (var shortcut in Shortcuts)
        {
            if (Array.IndexOf(shortcut.Keys, key) >= 0)
            {
                return shortcut.Command;
            }
        }

        return null;
    }

    /// <summary>
    /// First throws if a command has no row in Shortcuts, so any new ViewerCommand needs a row
    /// there.
    /// </summary>
    internal static string DisplayKey(ViewerCommand command) =>
        Shortcuts.First(shortcut => shortcut.Command == command).Display;

    private static string Tooltip(ViewerCommand command, string label) =>
        label + " (" + DisplayKey(command) + ")";

    /// <summary>
    /// Keys that map to no command fall through the switch and do nothing.
    /// </summary>
    private async Task OnKeyDownAsync(KeyboardEventArgs args)
    {
        switch (MatchKey(args.Key))
        {
            case ViewerCommand.Close:
                // Escape first closes an open shortcut list, and only a second Escape closes the
                // viewer.
                if (_showShortcuts)
                {
                    _showShortcuts = false;
                }
                else
                {
                    await CloseAsync();
                }

                break;
            case ViewerCommand.Previous:
                await NavigateAsync(Index - 1);
                break;
            case ViewerCommand.Next:
                await NavigateAsync(Index + 1);
                break;
            case ViewerCommand.ZoomIn:
                ZoomIn();
                break;
            case ViewerCommand.ZoomOut:
                ZoomOut();
                break;
            case ViewerCommand.ResetView:
                ResetView();
                break;
            case ViewerCommand.ActualSize:
                ToggleActualSize();
                break;
            case ViewerCommand.ToggleEdited:
                ToggleEditedVersion();
                break;
            case ViewerCommand.ToggleShortcuts:
                ToggleShortcuts();
                break;
        }
    }

    private void ToggleShortcuts()
    {
        _showShortcuts = !_showShortcuts;
    }

    /// <summary>
    /// Picks the last control that can take focus, given that the nav buttons are disabled at the
    /// ends of the list. With 5 items, index 2 gives Next and index 4 gives Previous. With a single
    /// item, both nav buttons are disabled and Close is chosen.
    /// </summary>
    internal static ViewerCommand LastTabbable(int index, int count)
    {
        if (index < count - 1)
        {
            return ViewerCommand.Next;
        }

        return index > 0 ? ViewerCommand.Previous : ViewerCommand.Close;
    }

    /// <summary>
    /// Bound to the leading sentinel. Shift+Tab from the first control lands there and is sent to
    /// the last enabled control, which keeps focus inside the dialog.
    /// </summary>
    private Task FocusLastAsync() => LastTabbable(Index, Items.Count) switch
    {
        ViewerCommand.Previous => _previousButton.FocusAsync().AsTask(),
        ViewerCommand.Next => _nextButton.FocusAsync().AsTask(),
        _ => _closeButton.FocusAsync().AsTask(),
    };

    /// <summary>
    /// Bound to the trailing sentinel, which wraps Tab from the last control back to the metadata
    /// button.
    /// </summary>
    private Task FocusFirstAsync() => _firstFocusable.FocusAsync().AsTask();

    private async Task EnsureKeywordsLoadedAsync()
    {
        // Runs only while the panel is open and only once per Asset instance.
        if (!_showMetadata || Items.Count == 0 || ReferenceEquals(_keywordsLoadedFrom, Current))
        {
            return;
        }

        var asset = Current;
        // The repository record is used only for its tags. If it is not found, the instance is
        // left as it is, and the next call tries again because _keywordsLoadedFrom was not
        // updated.
        var loaded = await AssetRepository.GetByIdAsync(asset.Id, default);
        if (loaded == null)
        {
            return;
        }

        // Writes the tags onto the Asset instance held in Items, so anything else holding that
        // instance sees them too.
        asset.AssetTags = loaded.AssetTags;
        _keywordsLoadedFrom = asset;
    }

    /// <summary>
    /// Builds rows only for values that are present, so the panel leaves out the whole capture list
    /// when no row results. Rows appear in a fixed order: camera, lens, focal length, aperture,
    /// ISO, exposure, date, duration.
    /// </summary>
    private List<CaptureRow> CaptureRows()
    {
        var asset = Current;
        var rows = new List<CaptureRow>();

        if (FormatCamera(asset) is { } camera)
        {
            rows.Add(new CaptureRow(L["Portfolio_Capture_Camera"], camera));
        }

        if (!string.IsNullOrWhiteSpace(asset.LensModel))
        {
            rows.Add(new CaptureRow(L["Portfolio_Capture_Lens"], asset.LensModel));
        }

        if (asset.FocalLengthMm is { } focalLength)
        {
            rows.Add(new CaptureRow(
                L["Portfolio_Capture_FocalLength"],
                L["Portfolio_Capture_FocalLengthFormat", FormatInvariant(focalLength)]));
        }

        if (asset.Aperture is { } aperture)
        {
            rows.Add(new CaptureRow(
                L["Portfolio_Capture_Aperture"],
                L["Portfolio_Capture_ApertureFormat", FormatInvariant(aperture)]));
        }

        if (asset.Iso is { } iso)
        {
            rows.Add(new CaptureRow(L["Portfolio_Capture_Iso"], iso.ToString(CultureInfo.InvariantCulture)));
        }

        // Exposures of one second or more use the seconds format. Shorter exposures are shown as
        // the rounded reciprocal, so 0.004 s passes 250 to the fraction format. A zero exposure is
        // skipped, which also avoids dividing by zero.
        if (asset.ExposureTimeSeconds is { } exposure && exposure > 0d)
        {
            var exposureText = exposure >= 1d
                ? L["Portfolio_Capture_ExposureTimeSecondsFormat", FormatInvariant(exposure)]
                : L["Portfolio_Capture_ExposureTimeFractionFormat", (int)Math.Round(1d / exposure)];
            rows.Add(new CaptureRow(L["Portfolio_Capture_ExposureTime"], exposureText));
        }

        if (asset.DateTaken is { } dateTaken)
        {
            rows.Add(new CaptureRow(L["Portfolio_Capture_DateTaken"], dateTaken.ToString("d", CultureInfo.CurrentCulture)));
        }

        // Durations of an hour or more use hours, so 3725 s shows as "1:02:05". Shorter ones use
        // minutes, so 95 s shows as "1:35".
        if (asset is Video video && video.Duration > TimeSpan.Zero)
        {
            var duration = video.Duration;
            rows.Add(new CaptureRow(
                L["Portfolio_Capture_Duration"],
                duration.ToString(duration.TotalHours >= 1d ? @"h\:mm\:ss" : @"m\:ss", CultureInfo.InvariantCulture)));
        }

        return rows;
    }

    /// <summary>
    /// Joins make and model after trimming, unless the model already starts with the make (ignoring
    /// case). Make "Acme" with model "Acme X100" gives "Acme X100", and with model "Z9" gives "Acme
    /// Z9". If only one is present, that one is returned; if neither is, null.
    /// </summary>
    internal static string FormatCamera(Asset asset)
    {
        var make = asset.CameraMake?.Trim();
        var model = asset.CameraModel?.Trim();

        if (string.IsNullOrEmpty(make))
        {
            return string.IsNullOrEmpty(model) ? null : model;
        }

        if (string.IsNullOrEmpty(model))
        {
            return make;
        }

        return model.StartsWith(make, StringComparison.OrdinalIgnoreCase) ? model : make + " " + model;
    }

    /// <summary>
    /// Opening the panel loads keywords right away. Closing it calls the loader too, which returns
    /// immediately because the panel is closed.
    /// </summary>
    private async Task ToggleMetadataAsync()
    {
        _showMetadata = !_showMetadata;
        await EnsureKeywordsLoadedAsync();
    }

    private void OnWheel(WheelEventArgs args)
    {
        // A negative DeltaY (scrolling up) zooms in by one step. Any other value zooms out.
        SetScale(args.DeltaY < 0d ? _scale * ZoomStep : _scale / ZoomStep);
    }

    private void ZoomIn()
    {
        SetScale(_scale * ZoomStep);
    }

    private void ZoomOut()
    {
        SetScale(_scale / ZoomStep);
    }

    /// <summary>
    /// Bound to double-click on the stage. A zoomed view goes back to the fitted view, and the
    /// fitted view jumps to DoubleClickScale.
    /// </summary>
    private void ToggleZoom()
    {
        if (_scale > MinScale)
        {
            ResetView();
            return;
        }

        SetScale(DoubleClickScale);
    }

    private void SetScale(double scale)
    {
        // When the view returns to scale 1 outside actual-size mode, the pan is cleared because
        // the image would otherwise stay shifted with no way to pan it back. In actual-size mode
        // the pan is kept, since panning stays possible there.
        _scale = Math.Clamp(scale, MinScale, MaxScale);
        if (_scale <= MinScale && !InActualSize)
        {
            _panX = 0d;
            _panY = 0d;
        }
    }

    /// <summary>
    /// Needs a known pixel size. Switching mode clears the pan but keeps the current scale.
    /// </summary>
    private void ToggleActualSize()
    {
        if (PixelSize == null)
        {
            return;
        }

        _actualSize = !_actualSize;
        _panX = 0d;
        _panY = 0d;
    }

    /// <summary>
    /// Also ends a drag and leaves actual-size mode. A drag still in progress then finds _dragging
    /// false, and EndPan ignores its result.
    /// </summary>
    private void ResetView()
    {
        _scale = MinScale;
        _panX = 0d;
        _panY = 0d;
        _dragging = false;
        _actualSize = false;
    }

    /// <summary>
    /// The .NET reference and the JS module are created on the first pan only. beginPan receives
    /// the stage, pointer, start position, current pan and scale, and the reference through which
    /// EndPan is called.
    /// </summary>
    private async Task OnPointerDownAsync(PointerEventArgs args)
    {
        if (!CanPan)
        {
            return;
        }

        _dragging = true;
        _selfRef ??= DotNetObjectReference.Create(this);
        _panModule ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/ZalviRel.UI/lightbox.js");

        await _panModule.InvokeVoidAsync(
            "beginPan", _stage, args.PointerId, args.ClientX, args.ClientY, _panX, _panY, _scale, _selfRef);
    }

    /// <summary>
    /// Called from JS, outside Blazor's own event dispatch, so StateHasChanged is needed to render
    /// the new offset. It is ignored after disposal or when the drag was already cancelled.
    /// </summary>
    [JSInvokable]
    public void EndPan(double panX, double panY)
    {
        if (_disposed || !_dragging)
        {
            return;
        }

        _dragging = false;
        _panX = panX;
        _panY = panY;
        StateHasChanged();
    }

    private void OnAudioError()
    {
        _audioFailed = true;
    }

    private void OnPreviewLoaded()
    {
        _previewReady = true;
    }

    /// <summary>
    /// The first error switches the image to the thumbnail. A second error gives up waiting: it
    /// sets ready so the placeholder and loading style go away, and the image stays on the
    /// thumbnail.
    /// </summary>
    private void OnPreviewError()
    {
        if (_previewFailed)
        {
            _previewReady = true;
            return;
        }

        _previewFailed = true;
        _previewReady = false;
    }

    /// <summary>
    /// An inactive button gets its base class followed by a trailing space, because the null
    /// appended adds no text.
    /// </summary>
    private static string ActiveClass(string baseClass, bool active) =>
        baseClass + " " + (active ? "lightbox-button-active" : null);

    /// <summary>
    /// Sequence numbers are fixed per source position, and Blazor's diff uses them to match frames
    /// between renders. Loop bodies reuse the same numbers on every pass. New markup needs numbers
    /// of its own, not renumbered neighbours.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Items.Count == 0)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "lightbox");
        // A tabindex of -1 makes the dialog focusable from script but keeps it out of the Tab
        // order. Keydown events from focused children bubble up to its handler.
        builder.AddAttribute(2, "tabindex", "-1");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));
        builder.AddAttribute(4, "role", "dialog");
        builder.AddAttribute(5, "aria-modal", "true");
        builder.AddAttribute(6, "aria-label", L["Viewer_DialogLabelFormat", CurrentFileName].Value);

        // A zero-size focus target before the toolbar. Together with the sentinel at the end it
        // wraps Tab and Shift+Tab around the dialog.
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "lightbox-sentinel");
        builder.AddAttribute(9, "tabindex", "0");
        builder.AddAttribute(10, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, FocusLastAsync));
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n    ");

        // Toolbar
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "lightbox-toolbar");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "lightbox-info");

        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "lightbox-title");
        builder.AddAttribute(18, "title", CurrentFileName);
        builder.AddContent(19, CurrentFileName);
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n            ");

        builder.OpenElement(21, "span");
        builder.AddAttribute(22, "class", "lightbox-counter");
        builder.AddContent(23, L["Viewer_CounterFormat", Index + 1, Items.Count].Value);
        builder.CloseElement();

        if (CurrentOrigin is { } origin)
        {
            builder.OpenElement(24, "span");
            // The Lost state adds the alarming class. The other states render with the plain badge
            // style.
            builder.AddAttribute(25, "class", "lightbox-origin " + (origin == AssetOriginState.Lost ? "lightbox-origin-alarming" : null));
            builder.AddAttribute(26, "role", "status");
            builder.OpenComponent<LucideIcon>(27);
            builder.AddComponentParameter(28, "Name", AssetOriginDisplay.Icon(origin));
            builder.AddComponentParameter(29, "Size", 14);
            builder.AddComponentParameter(30, "aria-hidden", "true");
            builder.CloseComponent();
            builder.AddMarkupContent(31, "\n                    ");
            builder.AddContent(32, AssetOriginDisplay.Hint(origin, L));
            builder.CloseElement();
        }

        // Shows the failure from the last reveal or edit action until the next attempt or index
        // change clears it.
        if (_actionFailedKey is { } failedKey)
        {
            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "lightbox-counter");
            builder.AddAttribute(35, "role", "alert");
            builder.AddContent(36, L[failedKey].Value);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(37, "\n        ");

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "lightbox-actions");

        // A flag is shown only for picked or rejected assets. Any other value shows nothing.
        if (Current.EditorPick is EditorPick.Picked or EditorPick.Rejected)
        {
            var picked = Current.EditorPick == EditorPick.Picked;
            var flagLabel = (picked ? L["Lightroom_Picked"] : L["Lightroom_Rejected"]).Value;
            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "class", "lightbox-flag");
            builder.AddAttribute(42, "role", "img");
            builder.AddAttribute(43, "title", flagLabel);
            builder.AddAttribute(44, "aria-label", flagLabel);
            builder.OpenComponent<LucideIcon>(45);
            builder.AddComponentParameter(46, "Name", picked ? "flag" : "flag-off");
            builder.AddComponentParameter(47, "Size", 18);
            builder.AddComponentParameter(48, "aria-hidden", "true");
            builder.CloseComponent();
            builder.CloseElement();
        }

        // One filled star per rating point. A null or non-positive rating renders no element at
        // all.
        if (Current.Rating is int rating && rating > 0)
        {
            builder.OpenElement(49, "span");
            builder.AddAttribute(50, "class", "asset-rating");
            builder.AddAttribute(51, "role", "img");
            builder.AddAttribute(52, "aria-label", L["Assets_RatingFormat", rating].Value);
            for (var star = 0; star < rating; star++)
            {
                builder.OpenComponent<LucideIcon>(53);
                builder.AddComponentParameter(54, "Name", "star");
                builder.AddComponentParameter(55, "Size", 16);
                builder.AddComponentParameter(56, "Fill", "currentColor");
                builder.AddComponentParameter(57, "aria-hidden", "true");
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        var metadataLabel = L["Viewer_Metadata"].Value;
        builder.OpenElement(58, "button");
        builder.AddAttribute(59, "class", ActiveClass("lightbox-button", _showMetadata));
        builder.AddAttribute(60, "type", "button");
        builder.AddAttribute(61, "title", metadataLabel);
        builder.AddAttribute(62, "aria-pressed", _showMetadata ? "true" : "false");
        builder.AddAttribute(63, "style", ColorLabelButtonStyle);
        builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMetadataAsync));
        // This button is the first Tab stop and the initial focus target, so it must render on
        // every pass.
        builder.AddElementReferenceCapture(65, value => _firstFocusable = value);
        builder.OpenComponent<LucideIcon>(66);
        builder.AddComponentParameter(67, "Name", "tag");
        builder.AddComponentParameter(68, "Size", 18);
        builder.AddComponentParameter(69, "AriaLabel", metadataLabel);
        builder.CloseComponent();
        builder.CloseElement();

        if (HasEditedVersion)
        {
            var editedLabel = (ShowingEdited ? L["Viewer_ShowOriginal"] : L["Viewer_ShowEdited"]).Value;
            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "class", ActiveClass("lightbox-button", ShowingEdited));
            builder.AddAttribute(72, "type", "button");
            builder.AddAttribute(73, "title", Tooltip(ViewerCommand.ToggleEdited, editedLabel));
            builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleEditedVersion));
            builder.OpenComponent<LucideIcon>(75);
            builder.AddComponentParameter(76, "Name", "wand-sparkles");
            builder.AddComponentParameter(77, "Size", 18);
            builder.AddComponentParameter(78, "AriaLabel", editedLabel);
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (CurrentIsVideo)
        {
            var splitLabel = L["Split_Action"].Value;
            builder.OpenElement(79, "button");
            builder.AddAttribute(80, "class", "lightbox-button");
            builder.AddAttribute(81, "type", "button");
            builder.AddAttribute(82, "title", splitLabel);
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSplitEditor));
            builder.OpenComponent<LucideIcon>(84);
            builder.AddComponentParameter(85, "Name", "scissors");
            builder.AddComponentParameter(86, "Size", 18);
            builder.AddComponentParameter(87, "AriaLabel", splitLabel);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // Reveal and edit are offered only when the launcher reports support. The same blocked key
        // drives both buttons, and a false disabled value is left out of the markup by Blazor.
        if (EditorLauncher.IsSupported)
        {
            var blockedKey = RevealBlockedReasonKey(Current.StorageLocation, Current.RelativePath);

            builder.OpenElement(88, "button");
            builder.AddAttribute(89, "class", "lightbox-button");
            builder.AddAttribute(90, "type", "button");
            builder.AddAttribute(91, "disabled", blockedKey != null);
            builder.AddAttribute(92, "title", L[blockedKey ?? "Viewer_Reveal"].Value);
            builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RevealAsync));
            builder.OpenComponent<LucideIcon>(94);
            builder.AddComponentParameter(95, "Name", "folder-open");
            builder.AddComponentParameter(96, "Size", 18);
            builder.AddComponentParameter(97, "AriaLabel", L["Viewer_Reveal"].Value);
            builder.CloseComponent();
            builder.CloseElement();

            // Editing externally is offered only for assets that are neither video nor audio.
            if (!CurrentIsVideo && !CurrentIsAudio)
            {
                builder.OpenElement(98, "button");
                builder.AddAttribute(99, "class", "lightbox-button");
                builder.AddAttribute(100, "type", "button");
                builder.AddAttribute(101, "disabled", blockedKey != null);
                builder.AddAttribute(102, "title", L[blockedKey ?? "Viewer_EditExternally"].Value);
                builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EditExternallyAsync));
                builder.OpenComponent<LucideIcon>(104);
                builder.AddComponentParameter(105, "Name", "external-link");
                builder.AddComponentParameter(106, "Size", 18);
                builder.AddComponentParameter(107, "AriaLabel", L["Viewer_EditExternally"].Value);
                builder.CloseComponent();
                builder.CloseElement();
            }
        }

        var zoomOutLabel = L["Viewer_ZoomOut"].Value;
        builder.OpenElement(108, "button");
        builder.AddAttribute(109, "class", "lightbox-button");
        builder.AddAttribute(110, "type", "button");
        builder.AddAttribute(111, "title", Tooltip(ViewerCommand.ZoomOut, zoomOutLabel));
        builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ZoomOut));
        builder.OpenComponent<LucideIcon>(113);
        builder.AddComponentParameter(114, "Name", "zoom-out");
        builder.AddComponentParameter(115, "Size", 18);
        builder.AddComponentParameter(116, "AriaLabel", zoomOutLabel);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(117, "\n            ");

        builder.OpenElement(118, "span");
        builder.AddAttribute(119, "class", "lightbox-zoom");
        builder.AddContent(120, ZoomLabel);
        builder.CloseElement();
        builder.AddMarkupContent(121, "\n            ");

        var zoomInLabel = L["Viewer_ZoomIn"].Value;
        builder.OpenElement(122, "button");
        builder.AddAttribute(123, "class", "lightbox-button");
        builder.AddAttribute(124, "type", "button");
        builder.AddAttribute(125, "title", Tooltip(ViewerCommand.ZoomIn, zoomInLabel));
        builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ZoomIn));
        builder.OpenComponent<LucideIcon>(127);
        builder.AddComponentParameter(128, "Name", "zoom-in");
        builder.AddComponentParameter(129, "Size", 18);
        builder.AddComponentParameter(130, "AriaLabel", zoomInLabel);
        builder.CloseComponent();
        builder.CloseElement();

        // Hidden when the resolution is unknown, because actual-size mode needs the pixel
        // dimensions.
        if (PixelSize != null)
        {
            var actualLabel = L["Viewer_ZoomActual"].Value;
            builder.OpenElement(131, "button");
            builder.AddAttribute(132, "class", ActiveClass("lightbox-button", _actualSize));
            builder.AddAttribute(133, "type", "button");
            builder.AddAttribute(134, "title", Tooltip(ViewerCommand.ActualSize, actualLabel));
            builder.AddAttribute(135, "aria-pressed", _actualSize ? "true" : "false");
            builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleActualSize));
            builder.OpenComponent<LucideIcon>(137);
            builder.AddComponentParameter(138, "Name", "expand");
            builder.AddComponentParameter(139, "Size", 18);
            builder.AddComponentParameter(140, "AriaLabel", actualLabel);
            builder.CloseComponent();
            builder.CloseElement();
        }

        var resetLabel = L["Viewer_ZoomReset"].Value;
        builder.OpenElement(141, "button");
        builder.AddAttribute(142, "class", "lightbox-button");
        builder.AddAttribute(143, "type", "button");
        builder.AddAttribute(144, "title", Tooltip(ViewerCommand.ResetView, resetLabel));
        builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetView));
        builder.OpenComponent<LucideIcon>(146);
        builder.AddComponentParameter(147, "Name", "maximize");
        builder.AddComponentParameter(148, "Size", 18);
        builder.AddComponentParameter(149, "AriaLabel", resetLabel);
        builder.CloseComponent();
        builder.CloseElement();

        // Detection boxes need both detections and a pixel size, because the overlay's viewBox is
        // built from the resolution.
        if (Current.Detections.Count > 0 && PixelSize != null)
        {
            var detectionsLabel = L["Viewer_ToggleDetections"].Value;
            builder.OpenElement(150, "button");
            builder.AddAttribute(151, "class", ActiveClass("lightbox-button", _showDetections));
            builder.AddAttribute(152, "type", "button");
            builder.AddAttribute(153, "title", detectionsLabel);
            builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _showDetections = !_showDetections;
            }));
            builder.OpenComponent<LucideIcon>(155);
            builder.AddComponentParameter(156, "Name", "scan");
            builder.AddComponentParameter(157, "Size", 18);
            builder.AddComponentParameter(158, "AriaLabel", detectionsLabel);
            builder.CloseComponent();
            builder.CloseElement();
        }

        var shortcutsLabel = L["Viewer_ShortcutsTitle"].Value;
        builder.OpenElement(159, "button");
        builder.AddAttribute(160, "class", ActiveClass("lightbox-button", _showShortcuts));
        builder.AddAttribute(161, "type", "button");
        builder.AddAttribute(162, "title", Tooltip(ViewerCommand.ToggleShortcuts, shortcutsLabel));
        builder.AddAttribute(163, "aria-pressed", _showShortcuts ? "true" : "false");
        builder.AddAttribute(164, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleShortcuts));
        builder.OpenComponent<LucideIcon>(165);
        builder.AddComponentParameter(166, "Name", "keyboard");
        builder.AddComponentParameter(167, "Size", 18);
        builder.AddComponentParameter(168, "AriaLabel", shortcutsLabel);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(169, "\n            ");

        var closeLabel = L["Action_Close"].Value;
        builder.OpenElement(170, "button");
        builder.AddAttribute(171, "class", "lightbox-button");
        builder.AddAttribute(172, "type", "button");
        builder.AddAttribute(173, "title", Tooltip(ViewerCommand.Close, closeLabel));
        builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddElementReferenceCapture(175, value => _closeButton = value);
        builder.OpenComponent<LucideIcon>(176);
        builder.AddComponentParameter(177, "Name", "x");
        builder.AddComponentParameter(178, "Size", 18);
        builder.AddComponentParameter(179, "AriaLabel", closeLabel);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        // These two closes end the actions group and then the whole toolbar.
        builder.CloseElement();

        // Metadata panel
        if (_showMetadata)
        {
            builder.OpenElement(180, "div");
            builder.AddAttribute(181, "class", "lightbox-metadata");

            var captureRows = CaptureRows();
            if (captureRows.Count > 0)
            {
                builder.OpenElement(182, "dl");
                builder.AddAttribute(183, "class", "lightbox-capture");
                foreach (var row in captureRows)
                {
                    builder.OpenElement(184, "dt");
                    builder.AddContent(185, row.Label);
                    builder.CloseElement();
                    builder.AddMarkupContent(186, "\n                        ");
                    builder.OpenElement(187, "dd");
                    builder.AddContent(188, row.Value);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            var colorLabel = Current.ColorLabel;
            if (!string.IsNullOrEmpty(colorLabel))
            {
                var colorName = ColorLabelDisplay.Name(colorLabel, L);
                builder.OpenElement(189, "div");
                builder.AddAttribute(190, "class", "lightbox-metadata-row");
                builder.OpenElement(191, "span");
                builder.AddAttribute(192, "class", "lightbox-metadata-title");
                builder.AddContent(193, L["Viewer_ColorLabel"].Value);
                builder.CloseElement();
                builder.AddMarkupContent(194, "\n                    ");
                builder.OpenElement(195, "span");
                builder.AddAttribute(196, "class", "lightbox-swatch");
                builder.AddAttribute(197, "role", "img");
                builder.AddAttribute(198, "title", colorName);
                builder.AddAttribute(199, "aria-label", colorName);
                builder.AddAttribute(200, "style", "background: " + ColorLabelDisplay.Swatch(colorLabel));
                builder.CloseElement();
                builder.CloseElement();
            }

            if (KeywordNames.Count > 0)
            {
                builder.OpenElement(201, "div");
                builder.AddAttribute(202, "class", "lightbox-metadata-row");
                builder.OpenElement(203, "span");
                builder.AddAttribute(204, "class", "lightbox-metadata-title");
                builder.AddContent(205, L["Filter_Keywords"].Value);
                builder.CloseElement();
                foreach (var keyword in KeywordNames)
                {
                    builder.OpenElement(206, "span");
                    builder.AddAttribute(207, "class", "lightbox-keyword");
                    builder.AddContent(208, keyword);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.OpenElement(209, "div");
            builder.AddAttribute(210, "class", "lightbox-metadata-row");
            builder.OpenElement(211, "span");
            builder.AddAttribute(212, "class", "lightbox-metadata-title");
            builder.AddContent(213, L["Viewer_ContentHash"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(214, "\n                ");
            builder.OpenElement(215, "code");
            builder.AddAttribute(216, "class", "lightbox-hash");
            builder.AddContent(217, Current.ContentHash);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        // Shortcut list
        if (_showShortcuts)
        {
            builder.OpenElement(218, "div");
            builder.AddAttribute(219, "class", "lightbox-shortcuts");
            builder.OpenElement(220, "span");
            builder.AddAttribute(221, "class", "lightbox-shortcuts-title");
            builder.AddContent(222, L["Viewer_ShortcutsTitle"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(223, "\n            ");
            builder.OpenElement(224, "dl");
            builder.AddAttribute(225, "class", "lightbox-shortcuts-list");
            foreach (var shortcut in Shortcuts)
            {
                builder.OpenElement(226, "dt");
                builder.OpenElement(227, "kbd");
                builder.AddContent(228, shortcut.Display);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(229, "\n                    ");
                builder.OpenElement(230, "dd");
                builder.AddContent(231, L[shortcut.LabelKey].Value);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        var previousLabel = L["Viewer_Previous"].Value;
        builder.OpenElement(232, "button");
        builder.AddAttribute(233, "class", "lightbox-nav lightbox-nav-prev");
        builder.AddAttribute(234, "type", "button");
        // A disabled button cannot take focus, which is what LastTabbable's choice of Previous,
        // Next or Close depends on.
        builder.AddAttribute(235, "disabled", Index == 0);
        builder.AddAttribute(236, "title", Tooltip(ViewerCommand.Previous, previousLabel));
        builder.AddAttribute(237, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateAsync(Index - 1)));
        builder.AddElementReferenceCapture(238, value => _previousButton = value);
        builder.OpenComponent<LucideIcon>(239);
        builder.AddComponentParameter(240, "Name", "chevron-left");
        builder.AddComponentParameter(241, "Size", 32);
        builder.AddComponentParameter(242, "AriaLabel", previousLabel);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(243, "\n\n    ");

        // Stage
        builder.OpenElement(244, "div");
        builder.AddAttribute(245, "class", "lightbox-stage");
        builder.AddAttribute(246, "onwheel", EventCallback.Factory.Create<WheelEventArgs>(this, OnWheel));
        // Prevents the page from scrolling while the wheel zooms the stage.
        builder.AddEventPreventDefaultAttribute(247, "onwheel", true);
        builder.AddAttribute(248, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleZoom));
        builder.AddAttribute(249, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, OnPointerDownAsync));
        builder.AddElementReferenceCapture(250, value => _stage = value);

        // The stage shows exactly one of these, checked in order: the audio player, the video
        // proxy, a pending placeholder, or the image pair.
        if (CurrentIsAudio)
        {
            builder.OpenElement(251, "div");
            builder.AddAttribute(252, "class", "lightbox-audio");
            builder.OpenComponent<LucideIcon>(253);
            builder.AddComponentParameter(254, "Name", MediaTypeIcon.For(Current));
            builder.AddComponentParameter(255, "Size", 64);
            builder.AddComponentParameter(256, "aria-hidden", "true");
            builder.CloseComponent();
            builder.AddMarkupContent(257, "\n                ");
            builder.OpenElement(258, "span");
            builder.AddContent(259, CurrentFileName);
            builder.CloseElement();

            if (!_audioFailed)
            {
                builder.OpenElement(260, "audio");
                builder.AddAttribute(261, "src", AudioUrl);
                builder.AddAttribute(262, "controls");
                builder.AddAttribute(263, "preload", "metadata");
                builder.AddAttribute(264, "style", "width: min(28rem, 100%)");
                builder.AddAttribute(265, "aria-label", CurrentFileName);
                builder.AddAttribute(266, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, OnAudioError));
                // Keeps a double-click on the player controls from reaching the stage and toggling
                // zoom.
                builder.AddEventStopPropagationAttribute(267, "ondblclick", true);
                // Keyed by URL, so a different track gets a fresh element instead of reusing the
                // old player state.
                builder.SetKey(AudioUrl);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        else if (VideoProxyUrl is { } proxyUrl)
        {
            builder.OpenElement(268, "video");
            builder.AddAttribute(269, "class", "lightbox-image");
            builder.AddAttribute(270, "src", proxyUrl);
            // The poster uses the preview of DisplayHash, so it follows the edited or original
            // choice.
            builder.AddAttribute(271, "poster", ThumbnailUrls.GetPreviewUrl(DisplayHash));
            builder.AddAttribute(272, "controls");
            builder.AddAttribute(273, "preload", "metadata");
            builder.AddAttribute(274, "style", ImageStyle);
            builder.AddAttribute(275, "aria-label", CurrentFileName);
            builder.AddEventStopPropagationAttribute(276, "ondblclick", true);
            // Keyed by the proxy URL, so moving to another video creates a new element instead of
            // changing the source on the old one.
            builder.SetKey(proxyUrl);
            builder.CloseElement();
        }
        else if (AssetDisplay.AwaitsLook(Current))
        {
            builder.OpenElement(277, "span");
            builder.AddAttribute(278, "class", "lightbox-image asset-thumb-unavailable");
            builder.AddAttribute(279, "title", L["Assets_PreviewPendingHint"].Value);
            builder.OpenComponent<LucideIcon>(280);
            builder.AddComponentParameter(281, "Name", "image");
            builder.AddComponentParameter(282, "Size", 28);
            builder.AddComponentParameter(283, "aria-hidden", "true");
            builder.CloseComponent();
            builder.AddMarkupContent(284, "\n                ");
            builder.OpenElement(285, "span");
            builder.AddContent(286, L["Assets_PreviewPending"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // While the preview is loading, the thumbnail sits under it as a placeholder with the
            // same transform, so zoom and pan apply to both.
            if (!_previewReady)
            {
                builder.OpenElement(287, "img");
                builder.AddAttribute(288, "class", "lightbox-image");
                builder.AddAttribute(289, "src", ThumbnailUrls.GetThumbnailUrl(DisplayHash));
                builder.AddAttribute(290, "alt", CurrentFileName);
                builder.AddAttribute(291, "style", ImageStyle);
                builder.AddAttribute(292, "draggable", "false");
                builder.CloseElement();
            }

            builder.OpenElement(293, "img");
            builder.AddAttribute(294, "class",
                "lightbox-image " + (_previewReady ? null : "lightbox-image-loading") + " " + (_dragging ? "lightbox-image-dragging" : null));
            // Once the preview has failed, the same element keeps showing the thumbnail.
            builder.AddAttribute(295, "src",
                _previewFailed ? ThumbnailUrls.GetThumbnailUrl(DisplayHash) : ThumbnailUrls.GetPreviewUrl(DisplayHash));
            builder.AddAttribute(296, "alt", CurrentFileName);
            builder.AddAttribute(297, "style", ImageStyle);
            builder.AddAttribute(298, "draggable", "false");
            builder.AddAttribute(299, "onload", EventCallback.Factory.Create<ProgressEventArgs>(this, OnPreviewLoaded));
            builder.AddAttribute(300, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, OnPreviewError));
            // The key includes the failure flag, so switching to the thumbnail creates a new img
            // element. Its load or error events are then reported afresh to OnPreviewLoaded or
            // OnPreviewError.
            builder.SetKey($"{DisplayHash}|{_previewFailed}");
            builder.CloseElement();
        }

        // Detection coordinates are fractions of the frame, scaled by the pixel size. On a
        // 4000×3000 frame, X 0.25 maps to 1000. The overlay uses ImageStyle, so it pans and zooms
        // together with the image.
        if (_showDetections && PixelSize is { } frame)
        {
            var (width, height) = frame;
            builder.OpenElement(301, "svg");
            builder.AddAttribute(302, "class", "lightbox-image lightbox-detections");
            builder.AddAttribute(303, "viewBox", $"0 0 {width} {height}");
            builder.AddAttribute(304, "preserveAspectRatio", "xMidYMid meet");
            builder.AddAttribute(305, "style", ImageStyle);
            builder.AddAttribute(306, "aria-hidden", "true");
            foreach (var detection in Current.Detections)
            {
                builder.OpenElement(307, "g");
                builder.OpenElement(308, "rect");
                builder.AddAttribute(309, "x", Svg(detection.X * width));
                builder.AddAttribute(310, "y", Svg(detection.Y * height));
                builder.AddAttribute(311, "width", Svg(detection.Width * width));
                builder.AddAttribute(312, "height", Svg(detection.Height * height));
                builder.CloseElement();
                builder.AddMarkupContent(313, "\n                        ");
                builder.OpenElement(314, "text");
                // The label is offset by 1/200 of the width to the right and 1/120 of the height
                // upward. Its font size is 1/40 of the height, which is 75 on a 3000-pixel-high
                // frame.
                builder.AddAttribute(315, "x", Svg(detection.X * width + width / 200d));
                builder.AddAttribute(316, "y", Svg(detection.Y * height - height / 120d));
                builder.AddAttribute(317, "font-size", Svg(height / 40d));
                builder.AddContent(318, detection.Label);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(319, "\n\n    ");

        var nextLabel = L["Viewer_Next"].Value;
        builder.OpenElement(320, "button");
        builder.AddAttribute(321, "class", "lightbox-nav lightbox-nav-next");
        builder.AddAttribute(322, "type", "button");
        // With a single item, both nav buttons are disabled, because Index is 0 and also equals
        // Count - 1.
        builder.AddAttribute(323, "disabled", Index == Items.Count - 1);
        builder.AddAttribute(324, "title", Tooltip(ViewerCommand.Next, nextLabel));
        builder.AddAttribute(325, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateAsync(Index + 1)));
        builder.AddElementReferenceCapture(326, value => _nextButton = value);
        builder.OpenComponent<LucideIcon>(327);
        builder.AddComponentParameter(328, "Name", "chevron-right");
        builder.AddComponentParameter(329, "Size", 32);
        builder.AddComponentParameter(330, "AriaLabel", nextLabel);
        builder.CloseComponent();
        builder.CloseElement();

        // Each neighbour's preview is requested as a 1-pixel, transparent, non-interactive image.
        // This puts it in the browser cache before the user navigates to it.
        foreach (var hash in NeighbourPreviewHashes)
        {
            builder.OpenElement(331, "img");
            builder.AddAttribute(332, "src", ThumbnailUrls.GetPreviewUrl(hash));
            builder.AddAttribute(333, "alt");
            builder.AddAttribute(334, "aria-hidden", "true");
            builder.AddAttribute(335, "draggable", "false");
            builder.AddAttribute(336, "style", "position: absolute; width: 1px; height: 1px; opacity: 0; pointer-events: none");
            builder.CloseElement();
        }

        builder.OpenElement(337, "div");
        builder.AddAttribute(338, "class", "lightbox-sentinel");
        builder.AddAttribute(339, "tabindex", "0");
        // Tab from the last control reaches this sentinel and is sent back to the metadata button.
        builder.AddAttribute(340, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, FocusFirstAsync));
        builder.CloseElement();

        builder.CloseElement();
    }
}

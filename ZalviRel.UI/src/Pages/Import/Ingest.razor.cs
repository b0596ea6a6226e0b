using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using BlazorBlueprint.Components;
using BlazorBlueprint.Primitives;
using ZalviRel.Core.Catalog;
using static ZalviRel.Core.Catalog.CatalogResults;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Ingest.Scan;
using ZalviRel.Core.Models.Devices;
using ZalviRel.Core.Models.Shootings;
using Microsoft.Extensions.Localization;
using ZalviRel.Interfaces.Devices;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.UI.Components;
using ZalviRel.UI.Components.Gallery;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.Extensions.DependencyInjection;

namespace ZalviRel.UI.Pages.Import;

/// <summary>
/// The Ingest page: detects removable devices and runs the import behind a review-before-run
/// screen — scan first so every file carries its real per-file outcome. The runner is
/// app-owned, so a run started here keeps going while the user browses elsewhere and this
/// page picks up the live state on its way back.
/// </summary>
[Route("/ingest")]
public partial class Ingest : ComponentBase, IDisposable
{
    /// <summary>How many files one virtualized row of the review grid holds.</summary>
    private const int GridBatchSize = 24;

    /// <summary>How many unreadable files the scan lists before collecting the rest behind a disclosure.</summary>
    private const int UnreadablePreviewCount = 5;

    /// <summary>How many content hashes <see cref="IAssetHashRepository.GetKnownLocationsAsync"/> resolves per query.</summary>
    private const int KnownLocationBlockSize = 512;

    /// <summary>How long an elapsed-time estimate stays blank, so the first files through a cold cache cannot produce a wild figure.</summary>
    private static readonly TimeSpan EtaWarmup = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Read from the query string; it only preselects when a fresh scan finds that shooting among
    /// the loaded options, and it is ignored offline.
    /// </summary>
    [SupplyParameterFromQuery(Name = "shootingId")]
    public Guid? ShootingId { get; set; }

    /// <summary>
    /// Device events and runner changes arrive off the renderer's thread; the handlers marshal
    /// through InvokeAsync before touching page state.
    /// </summary>
    [Inject] private IRemovableDeviceWatcher Watcher { get; set; } = null!;
    [Inject] private IIngestService IngestService { get; set; } = null!;
    [Inject] private IShootingRepository ShootingRepository { get; set; } = null!;
    [Inject] private IAssetHashRepository AssetHashRepository { get; set; } = null!;
    [Inject] private IAssetBinRepository AssetBinRepository { get; set; } = null!;
    [Inject] private IClientRepository ClientRepository { get; set; } = null!;
    [Inject] private IFolderPicker FolderPicker { get; set; } = null!;
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private IThumbnailUrlProvider ThumbnailUrls { get; set; } = null!;
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
    [Inject] private ISettingsRepository Settings { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private DialogService Dialogs { get; set; } = null!;
    [Inject] private IIngestRunner Runner { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;

    /// <summary>
    /// The Lightroom Looks seam — optional: it is only registered on Windows, so the
    /// Import page must render and import everywhere without it.
    /// </summary>
    private ILightroomLooks? Looks { get; set; }

    /// <summary>The name of the source being scanned or imported, empty when none.</summary>
    private string ActiveSourceName => _sourceName ?? string.Empty;

    /// <summary>Asks before leaving while a scan is running.</summary>
    private IDisposable? _navigationGuard;

    /// <summary>Where this page currently is in its flow.</summary>
    internal enum IngestView
    {
        Devices,
        Scanning,
        Review,
        Importing,
        Summary
    }

    /// <summary>The verdict on handing a new shooting to Lightroom Looks.</summary>
    private enum LooksNotice
    {
        None,

        /// <summary>Lightroom could not take the shooting — the notice links to the application settings.</summary>
        NeedsLightroom,

        /// <summary>Lightroom was asked to open but did not start.</summary>
        DidNotStart
    }

    /// <summary>
    /// Defaults to Devices, so a fresh page with no live run shows the device list.
    /// </summary>
    private IngestView _view;
    /// <summary>
    /// Concurrent because the scan observer writes tiles from the walk's thread while the renderer
    /// reads them.
    /// </summary>
    private readonly ConcurrentDictionary<string, ScanTileState> _scanTiles = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by source path; the byte value is unused, so this is a concurrent set that Select and
    /// Deselect keep in step with _selectedBytes.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _selectedPaths = new(StringComparer.Ordinal);
    /// <summary>
    /// Only touched from render callbacks, so a plain set is enough; a hash added here hides that
    /// thumbnail until the next reset.
    /// </summary>
    private readonly HashSet<string> _failedThumbnails = [];
    private IReadOnlyDictionary<string, KnownLocation> _knownLocations =
        new Dictionary<string, KnownLocation>(StringComparer.Ordinal);
    /// <summary>
    /// Rows of GridBatchSize files for Virtualize; rebuilt whole whenever the flat list grows, so
    /// it never drifts from _scanFiles.
    /// </summary>
    private List<IngestSourceFile[]> _tileBatches = [];
    private RemovableDevice? _activeDevice;
    private IReadOnlyList<SelectOption<Guid?>> _shootingOptions = [];
    private IReadOnlyList<SelectOption<Guid?>> _newShootingClientOptions = [];
    private IReadOnlyList<SelectOption<ShootingKind>> _newShootingKindOptions = [];
    private IReadOnlyList<OfflineBatch> _offlineBatches = [];
    private string? _sourceName;
    private bool _moveSourceFiles;
    private bool _restoreFromBin;
    private bool _reimportPurged;

    /// <summary>How many files of the current source come back as purged, and their size.</summary>
    private int _purgedCount;
    private long _purgedBytes;

    /// <summary>The catalog could not be reached, so the files are saved as an offline batch instead.</summary>
    private bool _offline;

    /// <summary>Sorting in a saved offline batch: known files are taken along and the source files are moved.</summary>
    private bool _sortingIn;
    private LooksNotice _looksNotice;

    /// <summary>Counts runs so a late follow-up from an earlier run is ignored.</summary>
    private int _runNumber;
    private Shooting? _newShooting;

    /// <summary>The walk's flat file list, in the walk's own order.</summary>
    private IReadOnlyList<IngestSourceFile>? _scanFiles;

    /// <summary>The source path of the most recently toggled tile, which shift-range select anchors on.</summary>
    private string? _anchorPath;

    /// <summary>Whether that toggle selected the tile; a shift-range applies the same direction.</summary>
    private bool _anchorSelected;

    /// <summary>The size of the selected files, updated atomically by <see cref="Select"/> and <see cref="Deselect"/>.</summary>
    private long _selectedBytes;

    /// <summary>
    /// The source folder being imported — a device mount or a plain folder. Null until
    /// <see cref="ScanSourceAsync(string,string,RemovableDevice?,bool)"/> runs.
    /// </summary>
    private string? _sourceRoot;

    /// <summary>The configured library root, for the capacity indicators.</summary>
    private string? _libraryRoot;

    /// <summary>Free space on the library's volume, or null when the platform would not say.</summary>
    private long? _libraryFreeBytes;

    /// <summary>True when the source sits on the library's own volume, where a move costs no extra space.</summary>
    private bool _sourceOnLibraryVolume;

    /// <summary>
    /// Completed in ScanSourceAsync's finally, so StartImportAsync can wait for a cancelled scan to
    /// unwind before reading its tiles.
    /// </summary>
    private TaskCompletionSource? _scanCompletion;

    private CancellationTokenSource? _cancellation;
    private IngestScanResult? _scan;
    private IngestProgress? _progress;
    private Guid? _shootingId;
    /// <summary>
    /// Environment.TickCount64 milliseconds of the last throttled render; zero lets the first
    /// request through.
    /// </summary>
    private long _lastProgressRender;
    /// <summary>
    /// A Stopwatch timestamp set when a scan starts; only the scan's ETA reads it, because imports
    /// use the runner's own elapsed time.
    /// </summary>
    private long _runStartTimestamp;
    private bool _saving;

    /// <summary>
    /// Catches up with a run that is still going while the user was away — its own Changed
    /// render shows the progress screen.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Connect and disconnect share one handler, which re-checks the live device list instead
        // of trusting the event kind.
        Watcher.DeviceConnected += OnDevicesChanged;
        Watcher.DeviceDisconnected += OnDevicesChanged;
        Runner.Changed += OnRunnerChanged;
        // Resolved rather than injected: the service is registered on Windows only.
        Looks = Services.GetService<ILightroomLooks>();
        // A run still held by the runner means the user left mid-import; showing Importing lets
        // FinishImport land on the summary once it ends.
        if (Runner.Current != null)
        {
            _view = IngestView.Importing;
            _sourceName = Runner.SourceName;
        }
        // Registered once for the page's lifetime; BlocksNavigation decides per attempt whether to
        // ask.
        _navigationGuard = Navigation.RegisterLocationChangingHandler(ConfirmLeavingRunAsync);
        await LoadOfflineBatchesAsync();
    }

    /// <summary>
    /// Resolves which of a scan's known files are already catalogued, for the shooting badge
    /// and the navigate-to-shooting tile. A query failure resolves to nothing found —
    /// badges are cosmetic and must not fail the scan that called this.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, KnownLocation>> LoadKnownLocationsAsync(
        IngestScanResult scan, CancellationToken cancellationToken)
    {
        var found = new Dictionary<string, KnownLocation>(StringComparer.Ordinal);
        try
        {
            // Returning items are left out because their tiles show a returning badge instead of a
            // shooting link.
            var hashes = scan.Items
                .Where(item => item.IsKnown && item.Returning == null)
                .Select(item => item.ContentHash)
                .Distinct(StringComparer.Ordinal);
            // Example: 1,300 distinct hashes run as three queries of 512, 512 and 276.
            foreach (var block in hashes.Chunk(KnownLocationBlockSize))
            {
                var locations = await AssetHashRepository
                    .GetKnownLocationsAsync(block, cancellationToken);
                // First wins for a hash that resolves twice.
                foreach (var location in locations)
                {
                    found.TryAdd(location.ContentHash, location);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Keeps whatever blocks resolved before the failure, so earlier badges still show.
            return found;
        }
        return found;
    }

    /// <summary>
    /// The engine's progress, rendered at most ten times a second; the final phase always renders.
    /// </summary>
    private void OnEngineProgress(IngestProgress progress)
    {
        _progress = progress;
        // Completed forces a render so the last figures are never swallowed by the 100 ms
        // throttle.
        RequestRender(progress.Phase == IngestPhase.Completed);
    }

    /// <summary>
    /// The walk found more files: they are appended to the flat list and the grid rows are rebuilt.
    /// </summary>
    private void OnFilesDiscovered(IReadOnlyList<IngestSourceFile> files)
    {
        if (_scanFiles == null)
        {
            _scanFiles = [.. files];
        }
        else
        {
            // Builds a new list rather than appending in place, so a render enumerating the old
            // list never sees it change underneath.
            _scanFiles = [.. _scanFiles, .. files];
        }
        _tileBatches = _scanFiles.Chunk(GridBatchSize).ToList();
        RequestRender(false);
    }

    /// <summary>
    /// A device yanked while its files are being scanned, reviewed or imported cancels what
    /// runs and says so; from the review or the summary the page returns to the device list.
    /// </summary>
    private void OnDevicesChanged(object? sender, RemovableDeviceEventArgs e) => InvokeAsync(async () =>
    {
        // Checked first: a reconnect of the same card is not a gone source.
        var active = _activeDevice;
        // Only a device-backed source can vanish; folder and offline-batch scans leave
        // _activeDevice null and are never cancelled here.
        if (active != null && _view != IngestView.Devices &&
            Watcher.Devices.All(device => device.Id != active.Id))
        {
            // Cancels the runner during an import and the scan otherwise, depending on the view.
            CancelRun();
            Toasts.Info(L["Ingest_DeviceGone"], DeviceDisplay.Name(active, L));
            if (_view is IngestView.Review or IngestView.Summary)
            {
                await ResetToDevicesAsync();
            }
        }
        // Always renders, since the device grid must reflect any connect or disconnect.
        StateHasChanged();
    });

    /// <summary>The runner's live progress while importing, the scan's own otherwise.</summary>
    private IngestProgress? CurrentProgress => _view == IngestView.Importing ? Runner.Current : _progress;

    private string ProgressCaption
    {
        get
        {
            var progress = CurrentProgress;
            if (progress == null)
            {
                return string.Empty;
            }
            var files = L["Ingest_FileProgressFormat", progress.ProcessedFiles, progress.TotalFiles];
            var bytes = $"{ByteSize.Format(progress.ProcessedBytes)} / {ByteSize.Format(progress.TotalBytes)}";
            var caption = $"{files} · {bytes}";
            return EstimateRemainingTime() is { } remaining
                ? $"{caption} · {L["Ingest_EtaFormat", FormatDuration(remaining)]}"
                : caption;
        }
    }

    /// <summary>
    /// How long the run has left, or null while there is nothing honest to project — before the
    /// warmup, at the very first byte, once the run is complete, or once the bytes are in.
    /// </summary>
    private TimeSpan? EstimateRemainingTime()
    {
        var progress = CurrentProgress;
        // Each guard avoids a division by zero or a meaningless figure: no total, nothing
        // processed yet, or nothing left.
        if (progress == null
            || progress.TotalBytes <= 0
            || progress.ProcessedBytes <= 0
            || progress.Phase == IngestPhase.Completed
            || progress.ProcessedBytes >= progress.TotalBytes)
        {
            return null;
        }
        var elapsed = _view == IngestView.Importing
            ? Runner.Elapsed ?? TimeSpan.Zero
            : Stopwatch.GetElapsedTime(_runStartTimestamp);
        if (elapsed < EtaWarmup)
        {
            return null;
        }
        var remainingBytes = (double)(progress.TotalBytes - progress.ProcessedBytes);
        // Linear projection on bytes: 10 s for 2 GB of 8 GB leaves 6 GB, so 10 s × 3 = 30 s.
        return elapsed * (remainingBytes / progress.ProcessedBytes);
    }

    /// <summary>Marks the phase chip the engine has reached.</summary>
    private string? PhaseClass(IngestPhase phase) =>
        CurrentProgress?.Phase == phase ? "pipeline-active" : null;

    /// <summary>
    /// A used fraction 0–100 for the capacity bar's width. Written with
    /// <see cref="CultureInfo.InvariantCulture"/> so a comma-decimal locale still produces valid CSS.
    /// </summary>
    private static string UsedPercent(long total, long free) =>
        Math.Clamp((total - free) * 100.0 / total, 0, 100).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>
    /// A deliberately coarse figure — seconds round up to the next 5 s, above a minute whole
    /// minutes, above an hour hours and minutes.
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        // Example: 1 h 35 min 20 s shows "1 h 35 min"; 4 min 50 s shows "4 min" with seconds
        // dropped.
        if (duration.TotalHours >= 1)
        {
            return $"{(int)duration.TotalHours} h {duration.Minutes} min";
        }
        if (duration.TotalMinutes >= 1)
        {
            return $"{(int)duration.TotalMinutes} min";
        }
        // Rounds up to a multiple of 5 with a floor of 5: 0.4 s gives 5 s, 12 s gives 15 s.
        var seconds = Math.Max(5, (int)Math.Ceiling(duration.TotalSeconds / 5) * 5);
        return $"{seconds} s";
    }

    public void Dispose()
    {
        Watcher.DeviceConnected -= OnDevicesChanged;
        Watcher.DeviceDisconnected -= OnDevicesChanged;
        Runner.Changed -= OnRunnerChanged;
        _navigationGuard?.Dispose();
        // Only stops a scan owned by this page; an import belongs to the runner and keeps going
        // after the page is gone.
        _cancellation?.Cancel();
    }

    /// <summary>
    /// The scanner's unreadable paths, relative to the source and sorted; a path outside the
    /// source falls back to itself.
    /// </summary>
    internal static IReadOnlyList<string> UnreadableDisplayPaths(
        string sourceRoot, IReadOnlyList<string> paths)
    {
        var relative = new List<string>(paths.Count);
        foreach (var path in paths)
        {
            // GetRelativePath returns a path starting with ".." when the file lies outside the
            // root, and that case falls back to the absolute path.
            var shown = Path.GetRelativePath(sourceRoot, path);
            relative.Add(shown.StartsWith("..", StringComparison.Ordinal) ? path : shown);
        }
        // Culture-aware, case-insensitive order so the list reads as the user expects; this is
        // display only.
        relative.Sort(StringComparer.CurrentCultureIgnoreCase);
        return relative;
    }

    /// <summary>The skipped file extensions, most frequent first, for the scan summary.</summary>
    internal static string SkippedExtensions(IngestScanResult scan)
    {
        ArgumentNullException.ThrowIfNull(scan);
        // Ties in count are broken by ordinal key so the text stays stable between renders.
        return string.Join(", ", scan.SkippedByExtension
            .OrderByDescending(entry => entry.Value)
            .ThenBy(entry => entry.Key, StringComparer.Ordinal)
            .Select(entry => entry.Key));
    }
}

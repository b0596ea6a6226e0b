using System.Collections.Concurrent;
using System.Diagnostics;
using BlazorBlueprint.Components;
using BlazorBlueprint.Primitives;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Models;
using ZalviRel.Core.Models.Devices;
using ZalviRel.Interfaces.Devices;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages
{
    /// <summary>
    /// Ingests media from a removable device or a connected folder into the shared library, attaching it to a shooting.
    /// </summary>
    /// <remarks>The page is a five-step surface — pick a source, scan it, review, import, summary — backed by one injected engine.</remarks>
    [Route("/ingest")]
    public partial class Ingest : ComponentBase, IDisposable
    {
        /// <summary>The grid renders this many tiles per virtualization batch.</summary>
        private const int GridBatchSize = 24;

        /// <summary>Minimum observation time before the import ETA is shown.</summary>
        private static readonly TimeSpan EtaWarmup = TimeSpan.FromSeconds(3);

        /// <summary>The page-level surfaces; each step renders its own card.</summary>
        private enum IngestView
        {
            Devices,
            Scanning,
            Review,
            Importing,
            Summary
        }

        /// <summary>A grid tile's content-analysis state while scanning — thumbnail, content hash, known marking.</summary>
        /// <param name="ContentHash">The analysis hash related files already share; null while still unhashed.</param>
        /// <param name="IsKnown">True when the file's content is already in the library.</param>
        /// <param name="ThumbnailAvailable">True when a local thumbnail file exists for the content hash.</param>
        private sealed record ScanTileState(string? ContentHash, bool IsKnown, bool ThumbnailAvailable);

        /// <summary>One rendered grid tile.</summary>
        /// <param name="File">The source file.</param>
        /// <param name="ContentHash">Its content hash; null while still unhashed.</param>
        /// <param name="IsKnown">True when the content is already in the library.</param>
        /// <param name="ShowThumbnail">True when the tile shows a thumbnail image instead of an icon.</param>
        private readonly record struct IngestTile(IngestSourceFile File, string? ContentHash, bool IsKnown, bool ShowThumbnail);

        /// <summary>The engine's scan observer, marshalling discoveries back onto the renderer.</summary>
        private sealed class ScanObserver(Ingest page) : IIngestScanObserver
        {
            /// <inheritdoc />
            public void FilesDiscovered(IReadOnlyList<IngestSourceFile> files) => page.OnFilesDiscovered(files);

            /// <inheritdoc />
            public void ItemScanned(IngestScanItem item, bool thumbnailAvailable) => page.OnItemScanned(item, thumbnailAvailable);
        }

        /// <summary>The engine's progress reporter.</summary>
        private sealed class EngineProgress(Ingest page) : IProgress<IngestProgress>
        {
            /// <inheritdoc />
            public void Report(IngestProgress value) => page.OnEngineProgress(value);
        }

        /// <summary>
        /// Deep-linked shooting id from the `/ingest?shootingId=` query parameter.
        /// </summary>
        [SupplyParameterFromQuery(Name = "shootingId")]
        public Guid? ShootingId { get; set; }

        /// <summary>Reports removable devices as they connect and disconnect.</summary>
        [Inject] private IRemovableDeviceWatcher Watcher { get; set; } = default!;

        /// <summary>Scans a source and copies its new files into the library.</summary>
        [Inject] private IIngestService IngestService { get; set; } = default!;

        /// <summary>Lists shootings for the destination picker and stores inline-created shootings.</summary>
        [Inject] private IShootingRepository ShootingRepository { get; set; } = default!;

        /// <summary>Resolves clients for the inline new-shooting form.</summary>
        [Inject] private IClientRepository ClientRepository { get; set; } = default!;

        /// <summary>Refreshed after a shooting is created inline.</summary>
        [Inject] private SidebarCounts SidebarCounts { get; set; } = default!;

        /// <summary>Opens the OS-native folder picker for non-device ingest.</summary>
        [Inject] private IFolderPicker FolderPicker { get; set; } = default!;

        /// <summary>Reports import failures and lost source devices.</summary>
        [Inject] private ToastService Toasts { get; set; } = default!;

        /// <summary>Resolves scan-grid thumbnail URLs from local thumbnail files.</summary>
        [Inject] private IThumbnailUrlProvider ThumbnailUrls { get; set; } = default!;

        [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;

        private IReadOnlyList<SelectOption<Guid?>> _shootingOptions = [];
        private IReadOnlyList<SelectOption<Guid?>> _newShootingClientOptions = [];

        private IngestView _view = IngestView.Devices;
        private RemovableDevice? _activeDevice;
        private string? _sourceName;
        private IngestScanResult? _scan;
        private IngestResult? _result;
        private IngestProgress? _progress;

        private Guid? _shootingId;
        private bool _moveSourceFiles;

        /// <summary>Inline new-shooting draft; non-null while the form is open.</summary>
        private Shooting? _newShooting;

        /// <summary>Raw discovered files, kept until a scan completes because grid tiles exist before file hashing.</summary>
        private IReadOnlyList<IngestSourceFile>? _scanFiles;

        private string? _sourceRoot;
        /// <summary>
        /// Written by scan callbacks on worker threads while renders read it.
        /// </summary>
        private readonly ConcurrentDictionary<string, ScanTileState> _scanTiles = new(StringComparer.Ordinal);
        /// <summary>
        /// Only touched from image onerror handlers on the renderer, so it is a plain set.
        /// </summary>
        private readonly HashSet<string> _failedThumbnails = [];
        /// <summary>
        /// Used as a concurrent set; the byte value is ignored.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _selectedPaths = new(StringComparer.Ordinal);
        private TaskCompletionSource? _scanCompletion;
        private CancellationTokenSource? _cancellation;
        private long _lastProgressRender;
        private long _runStartTimestamp;

        /// <inheritdoc />
        protected override void OnInitialized()
        {
            // Both handlers are removed in Dispose.
            Watcher.DeviceConnected += OnDevicesChanged;
            Watcher.DeviceDisconnected += OnDevicesChanged;
        }

        /// <summary>Display name of the source being ingested; empty when none.</summary>
        private string ActiveSourceName => _sourceName ?? string.Empty;

        /// <summary>Begins the scan step for a device.</summary>
        /// <param name="device">The device being ingested.</param>
        private Task BeginImportAsync(RemovableDevice device)
        {
            _activeDevice = device;
            return ScanSourceAsync(device.Id, DeviceDisplay.Name(device, L));
        }

        /// <summary>
        /// Opens the OS folder picker and scans the chosen directory like any removable device. Cancel leaves the page unchanged.
        /// </summary>
        private async Task BeginFolderImportAsync()
        {
            var folderPath = await FolderPicker.PickFolderAsync(L["Ingest_FolderPickerTitle"]);
            if (folderPath is null)
            {
                return;
            }

            // A folder source has no device, so the move option applies and device removal is
            // ignored.
            _activeDevice = null;
            await ScanSourceAsync(folderPath, folderPath);
        }

        /// <summary>Starts the background scan of a source root; its discoveries stream into the grid.</summary>
        /// <param name="sourceRoot">The directory to scan.</param>
        /// <param name="sourceName">The display name used by import toasts.</param>
        private async Task ScanSourceAsync(string sourceRoot, string sourceName)
        {
            // Cancels any run still holding a token before its state is cleared.
            CancelRun();
            // Options load before the scanning view so the picker is populated when the grid
            // appears.
            await LoadShootingOptionsAsync();
            _sourceName = sourceName;
            _sourceRoot = sourceRoot;
            _scan = null;
            _scanFiles = null;
            _scanTiles.Clear();
            _selectedPaths.Clear();
            _failedThumbnails.Clear();
            _progress = null;
            _view = IngestView.Scanning;
            // The ETA measures from here; the import resets it.
            _runStartTimestamp = Stopwatch.GetTimestamp();

            _cancellation = new CancellationTokenSource();
            var token = _cancellation.Token;
            var completion = new TaskCompletionSource();
            _scanCompletion = completion;
            try
            {
                // The engine runs off the renderer context. Observer and progress callbacks can
                // therefore arrive on pool threads, which is why tile and selection state live in
                // concurrent dictionaries.
                _scan = await Task.Run(() => IngestService.ScanAsync(
                    sourceRoot,
                    new EngineProgress(this),
                    new ScanObserver(this),
                    token), token);
                // After a cancellation, the view keeps whatever the cancelling path set, for
                // example Importing from StartImportAsync.
                if (!token.IsCancellationRequested)
                {
                    _view = IngestView.Review;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelled — either explicitly or because the source disappeared. A cancel while still
                // scanning returns to the device step; a view chosen by the cancelling path is kept.
                if (_view == IngestView.Scanning && ReferenceEquals(_scanCompletion, completion))
                {
                    _view = IngestView.Devices;
                }
            }
            finally
            {
                // Clears the field only while it still refers to this scan's completion, so a
                // later scan's completion is left in place.
                if (ReferenceEquals(_scanCompletion, completion))
                {
                    _scanCompletion = null;
                }

                // Runs before the completion is signalled. The import creates its own token source
                // only after awaiting that completion, so this finally cannot dispose the import's
                // source.
                DisposeCancellation();
                // Completes in every outcome, including faults, so an import that is waiting on a
                // mid-scan cancel is never left hanging.
                completion.TrySetResult();
            }
        }

        /// <summary>
        /// Starts the import of the page's current file selection — the native grid selection, never a subset built later.
        /// </summary>
        private async Task StartImportAsync()
        {
            // An import needs a destination shooting; without one nothing changes.
            if (_shootingId is not { } shootingId)
            {
                return;
            }

            if (_view == IngestView.Scanning)
            {
                // Import while scanning: stop the scan, but wait for its already-returned IO to leave the capability.
                _view = IngestView.Importing;
                // Sets Importing before cancelling. The scan's token is then cancelled, so the
                // scan does not switch the view back to Review when it ends.
                _cancellation?.Cancel();
                if (_scanCompletion is { } completion)
                {
                    // Waits until the scan's finally has run and its token source is disposed
                    // before this run assigns its own.
                    await completion.Task;
                }
            }

            var selection = BuildImportSelection();
            if (selection is null || selection.Items.Count == 0)
            {
                // With nothing to import, returns to Review when a scan result exists, otherwise
                // to Devices.
                _view = _scan is null ? IngestView.Devices : IngestView.Review;
                return;
            }

            _view = IngestView.Importing;
            _progress = null;
            // Restarts the ETA clock for the import phase.
            _runStartTimestamp = Stopwatch.GetTimestamp();
            _cancellation = new CancellationTokenSource();
            var token = _cancellation.Token;
            try
            {
                // Only folder sources may move files; a device is always copied. The flag is not
                // reset when a new scan starts, so a value left over from a folder run must not
                // apply to a device.
                var move = _moveSourceFiles && _activeDevice is null;
                _result = await Task.Run(() => IngestService.ImportAsync(selection, shootingId, move, new EngineProgress(this), token), token);
                _view = IngestView.Summary;
            }
            catch (OperationCanceledException)
            {
                _view = _scan is null ? IngestView.Devices : IngestView.Review;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Per-file failures are inside the summary; this catches run-level failure.
                Toasts.Error(L["Ingest_ImportFailed"], ActiveSourceName);
                _view = _scan is null ? IngestView.Devices : IngestView.Review;
            }
            finally
            {
                DisposeCancellation();
            }
        }

        /// <summary>
        /// Builds a selection snapshot in scan order, rechecking each item's native selection and known state at import time.
        /// </summary>
        private IngestScanResult? BuildImportSelection()
        {
            if (_sourceRoot is null || _scanFiles is null)
            {
                return null;
            }

            var knownHashes = new HashSet<string>(StringComparer.Ordinal);
            var items = new List<IngestScanItem>();
            foreach (var file in _scanFiles)
            {
                // A path needs both a selection and tile state. A selected path with no tile state
                // is left out. Order follows the discovery list.
                if (_selectedPaths.ContainsKey(file.SourcePath)
                    && _scanTiles.TryGetValue(file.SourcePath, out var tile))
                {
                    // The first selected file with a given content hash goes in as new; later
                    // selected files with the same hash go in as known, so one copy is imported.
                    // Example: A and B both hashed h and both selected → A new, B known.
                    items.Add(new IngestScanItem(file, tile.ContentHash, tile.IsKnown || !knownHashes.Add(tile.ContentHash)));
                }
            }

            // The selection is a fresh snapshot, so it carries no unreadable paths.
            return new IngestScanResult
            {
                SourceRoot = _sourceRoot,
                Items = items,
                UnreadablePaths = Array.Empty<string>()
            };
        }

        /// <summary>True when a source file's content is selected for import.</summary>
        /// <param name="sourcePath">The source file path.</param>
        private bool IsSelected(string sourcePath) => _selectedPaths.ContainsKey(sourcePath);

        /// <summary>Number of files selected for import.</summary>
        private int SelectedCount => _selectedPaths.Count;

        /// <summary>Total size of the selected files.</summary>
        private long SelectedBytes => (_scanFiles ?? Array.Empty<IngestSourceFile>()).Where(file => _selectedPaths.ContainsKey(file.SourcePath)).Sum(file => file.SizeBytes);

        /// <summary>Toggles one selectable tile; unhashed and known tiles are inert.</summary>
        /// <param name="tile">The grid tile.</param>
        private void ToggleSelection(IngestTile tile)
        {
            // Unhashed and known tiles are disabled in the grid as well; this guards direct calls.
            if (tile.ContentHash is null || tile.IsKnown)
            {
                return;
            }

            // TryAdd fails only when the path is already selected, so failure means toggle off.
            if (!_selectedPaths.TryAdd(tile.File.SourcePath, 0))
            {
                _selectedPaths.TryRemove(tile.File.SourcePath, out _);
            }
        }

        /// <summary>Selects every hashed, non-known tile.</summary>
        private void SelectAll()
        {
            // After review this walks the scan snapshot, not the live state.
            foreach (var tile in Tiles)
            {
                if (tile.ContentHash is not null && !tile.IsKnown)
                {
                    _selectedPaths.TryAdd(tile.File.SourcePath, 0);
                }
            }
        }

        /// <summary>Clears the selection.</summary>
        private void SelectNone() => _selectedPaths.Clear();

        /// <summary>
        /// Loads shootings sorted newest-first, with the General shooting pinned first.
        /// </summary>
        private async Task LoadShootingOptionsAsync()
        {
            var shootings = await ShootingRepository.GetAllAsync();
            var options = new List<SelectOption<Guid?>>();
            // False sorts before true, so descending puts General first. Newer dates come next,
            // undated shootings sink via MinValue, and labels break ties.
            options.AddRange(shootings
                .OrderByDescending(shooting => shooting.IsGeneral)
                .ThenByDescending(shooting => shooting.ProductionDate ?? DateTime.MinValue)
                .ThenBy(ShootingLabel)
                .Select(shooting => new SelectOption<Guid?>(shooting.Id, ShootingLabel(shooting))));
            _shootingOptions = options;
        }

        /// <summary>Opens the inline new-shooting form, loading client options.</summary>
        private async Task BeginCreateShootingAsync()
        {
            var clients = await ClientRepository.GetAllAsync();
            var options = new List<SelectOption<Guid?>> { new(null, L["Option_NoClient"]) };
            options.AddRange(clients.Select(client => new SelectOption<Guid?>(client.Id, client.Name)));
            _newShootingClientOptions = options;
            _newShooting = new Shooting
            {
                Title = string.Empty,
                State = ShootingState.Inbox
            };
        }

        private void CancelCreateShooting() => _newShooting = null;

        /// <summary>True once the inline form has a non-empty title.</summary>
        private bool CanSaveNewShooting => !string.IsNullOrWhiteSpace(_newShooting?.Title);

        /// <summary>
        /// Saves the inline new shooting, reloads the options, and auto-selects it — the import may start with zero manual steps.
        /// </summary>
        private async Task SaveNewShootingAsync()
        {
            if (_newShooting is null || !CanSaveNewShooting)
            {
                return;
            }

            // Trimmed before saving because the save check accepts padded titles.
            _newShooting.Title = _newShooting.Title.Trim();
            await ShootingRepository.AddAsync(_newShooting);
            // Captured after the add and before the draft is dropped.
            var createdId = _newShooting.Id;
            _newShooting = null;
            // Reloaded before selecting so the picker has an option matching the new id.
            await LoadShootingOptionsAsync();
            _shootingId = createdId;
            await SidebarCounts.RefreshAsync();
        }

        /// <summary>Dropdown label: title, project or client (or "Private shooting"), and date when set.</summary>
        private string ShootingLabel(Shooting shooting)
        {
            // A project title takes precedence over the client name.
            var client = shooting.Project?.Title ?? shooting.Client?.Name ?? L["Clients_TypePrivate"].Value;
            return shooting.ProductionDate is { } date
                ? $"{shooting.Title} — {client} ({date:d})"
                : $"{shooting.Title} — {client}";
        }

        /// <summary>Cancels the current scan or import.</summary>
        private void CancelRun() => _cancellation?.Cancel();

        /// <summary>Returns to the device step and forgets the finished run.</summary>
        private void ResetToDevices()
        {
            _view = IngestView.Devices;
            _activeDevice = null;
            _sourceName = null;
            _sourceRoot = null;
            _scan = null;
            _result = null;
            _progress = null;
            _shootingId = null;
            _moveSourceFiles = false;
            _newShooting = null;
            _scanFiles = null;
            _scanTiles.Clear();
            _failedThumbnails.Clear();
            _selectedPaths.Clear();
        }

        /// <summary>A device appeared or left; a gone source device interrupts an open run.</summary>
        /// <param name="sender">The watcher.</param>
        /// <param name="e">The device event.</param>
        private void OnDevicesChanged(object? sender, RemovableDeviceEventArgs e)
        {
            // InvokeAsync runs the body on the renderer whichever thread raised the event.
            _ = InvokeAsync(() =>
            {
                var active = _activeDevice;
                // Only device sources are affected. Folder runs have no active device, so removal
                // events never interrupt them.
                if (active is not null && _view is not IngestView.Devices && Watcher.Devices.All(device => device.Id != active.Id))
                {
                    _cancellation?.Cancel();
                    Toasts.Info(L["Ingest_DeviceGone"], DeviceDisplay.Name(active, L));
                    // Scanning and Importing leave the view change to the cancelled run. Review
                    // and Summary have no run in progress, so they reset here.
                    if (_view is IngestView.Review or IngestView.Summary)
                    {
                        ResetToDevices();
                    }
                }

                StateHasChanged();
            });
        }

        /// <summary>Engine progress — renders at once when the run reaches its summary phase, otherwise throttled.</summary>
        /// <param name="progress">The snapshot.</param>
        private void OnEngineProgress(IngestProgress progress)
        {
            _progress = progress;
            // The summarizing snapshot bypasses the throttle so the final state is not dropped.
            RequestRender(progress.Phase == IngestPhase.Summarizing);
        }

        /// <summary>The source walk's full file list exists before hashing the first file.</summary>
        /// <param name="files">Discovered files in deterministic order.</param>
        private void OnFilesDiscovered(IReadOnlyList<IngestSourceFile> files)
        {
            _scanFiles = files;
            // Forced so the placeholder grid appears as soon as the walk finishes.
            RequestRender(true);
        }

        /// <summary>One grid tile's content analysis; new content is preselected and the render is throttled.</summary>
        /// <param name="item">The analysed item.</param>
        /// <param name="thumbnailAvailable">True when a registered or shareable thumbnail exists for this content hash.</param>
        private void OnItemScanned(IngestScanItem item, bool thumbnailAvailable)
        {
            // The indexer overwrites, so a path reported twice keeps its latest state.
            _scanTiles[item.File.SourcePath] = new ScanTileState(item.ContentHash, item.IsKnown, thumbnailAvailable);
            // New content is preselected; known content never is.
            if (!item.IsKnown)
            {
                _selectedPaths.TryAdd(item.File.SourcePath, 0);
            }

            RequestRender(false);
        }

        /// <summary>
        /// Requests a render from a non-Blazor thread, throttled to once per 100 ms unless forced.
        /// One algorithm serves progress, discoveries, and tile observations.
        /// </summary>
        /// <param name="force">True to render immediately, bypassing the throttle.</param>
        private void RequestRender(bool force)
        {
            var now = Environment.TickCount64;
            // TickCount64 counts milliseconds. Example: after a render at 1000, a call at 1050 is
            // skipped and one at 1100 renders.
            if (force || now - _lastProgressRender >= 100)
            {
                _lastProgressRender = now;
                _ = InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>The observed grid before review snapshots it, or the review snapshot after review exists.</summary>
        private IEnumerable<IngestTile> Tiles => _scan is null
            ? (_scanFiles ?? Array.Empty<IngestSourceFile>()).Select(file => _scanTiles.TryGetValue(file.SourcePath, out var tile)
                ? BuildTile(file, tile.ContentHash, tile.IsKnown)
                : new IngestTile(file, null, false, false))
            : _scan.Items.Select(item => BuildTile(item.File, item.ContentHash, item.IsKnown));

        /// <summary>Tiles chunked into virtualization batches.</summary>
        private List<IngestTile[]> TileBatches => Tiles.Chunk(GridBatchSize).ToList();

        /// <summary>Tile metadata; a content hash whose image failed to load shows no thumbnail.</summary>
        /// <param name="file">The source file.</param>
        /// <param name="contentHash">Its content hash; null while still unhashed.</param>
        /// <param name="isKnown">True when the content is already in the library.</param>
        private IngestTile BuildTile(IngestSourceFile file, string? contentHash, bool isKnown)
        {
            // Thumbnail availability always comes from live tile state, even for review tiles. A
            // hash whose image failed hides the thumbnail on every tile sharing that hash.
            var showThumbnail = _scanTiles.TryGetValue(file.SourcePath, out var tile)
                && tile.ThumbnailAvailable && !_failedThumbnails.Contains(contentHash!);
            return new IngestTile(file, contentHash, isKnown, showThumbnail);
        }

        /// <summary>Progress bar width as an inline `width:N%` value.</summary>
        private string ProgressPercent => _progress is { TotalBytes: > 0 } progress
            ? Math.Clamp(progress.ProcessedBytes * 100d / progress.TotalBytes, 0, 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            : "0";

        /// <summary>Progress caption — file count, byte counts, and (gated by a 3 s warm-up) a remaining-time estimate.</summary>
        private string ProgressCaption
        {
            get
            {
                if (_progress is not { } progress)
                {
                    return string.Empty;
                }

                var caption = $"{L["Ingest_FileProgressFormat", progress.ProcessedFiles, progress.TotalFiles]} · {FormatBytes(progress.ProcessedBytes)} / {FormatBytes(progress.TotalBytes)}";
                return EstimateRemainingTime() is { } eta ? $"{caption} · {L["Ingest_EtaFormat", FormatDuration(eta)]}" : caption;
            }
        }

        /// <summary>
        /// The run's remaining time extrapolated from its overall rate. Nothing is shown
        /// during the warm-up, for unknown totals, or at 0% progress — a wrong but confident number is worse than none.
        /// </summary>
        private TimeSpan? EstimateRemainingTime()
        {
            var progress = _progress;
            // No estimate for unknown totals, zero progress, the summary phase, or a finished byte
            // count.
            if (progress is not { TotalBytes: > 0, ProcessedBytes: > 0 }
                || progress.Phase == IngestPhase.Summarizing
                || progress.ProcessedBytes >= progress.TotalBytes)
            {
                return null;
            }

            var elapsed = Stopwatch.GetElapsedTime(_runStartTimestamp);
            // Linear extrapolation of the overall rate. Example: 10 s elapsed with 200 of 1000 MB
            // done → 10 s × 800/200 = 40 s.
            return elapsed < EtaWarmup
                ? null
                : elapsed * ((double)(progress.TotalBytes - progress.ProcessedBytes) / progress.ProcessedBytes);
        }

        /// <summary>Pipeline-row class: the CSS state-color modifier on its number circle, null when idle.</summary>
        private string? PhaseClass(IngestPhase phase) => _progress?.Phase == phase ? "pipeline-active" : null;

        /// <summary>Consumed share of a device's capacity as a `width:N%` value — never below 0 or above 100.</summary>
        private static string UsedPercent(long total, long free) =>
            Math.Clamp((total - free) * 100d / total, 0, 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>A duration for the in-run estimate — coarse on purpose; seconds/minutes/hours only.</summary>
        private static string FormatDuration(TimeSpan duration)
            => duration.TotalHours >= 1
                ? $"{(int)duration.TotalHours} h {duration.Minutes} min"
                : duration.TotalMinutes >= 1
                    ? $"{(int)duration.TotalMinutes} min"
                    : $"{Math.Max(5, (int)Math.Ceiling(duration.TotalSeconds / 5.0) * 5)} s";

        /// <summary>Compact byte formatting — 0.7 MB, 3.2 GB.</summary>
        private static string FormatBytes(long bytes)
        {
            string[] units = ["B", "KB", "MB", "GB", "TB"];
            double value = bytes;
            var unit = 0;
            // Decimal units (1000, not 1024), capped at TB. Example: 1,500,000 → "1.5 MB"; 999 →
            // "999 B".
            while (value >= 1000 && unit < units.Length - 1)
            {
                value /= 1000;
                unit++;
            }

            return $"{value:0.#} {units[unit]}";
        }

        /// <summary>Releases the active run's token source.</summary>
        private void DisposeCancellation()
        {
            _cancellation?.Dispose();
            _cancellation = null;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Watcher.DeviceConnected -= OnDevicesChanged;
            Watcher.DeviceDisconnected -= OnDevicesChanged;
            // Cancels before disposing so a running engine call observes the cancel.
            _cancellation?.Cancel();
            DisposeCancellation();
        }
    }
}

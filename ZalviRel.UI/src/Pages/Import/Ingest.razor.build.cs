using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using BlazorBlueprint.Components;
using BlazorBlueprint.Primitives;
using ZalviRel.Core.Catalog;
using static ZalviRel.Core.Catalog.CatalogResults;
using ZalviRel.Core.Editing.Lightroom.Results;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Core.Ingest.Scan;
using ZalviRel.Core.Models.Devices;
using ZalviRel.Core.Models.Shootings;
using Microsoft.Extensions.Localization;
using ZalviRel.Ingest.Import;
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
/// The steps of the Ingest flow — view switches, starting, cancelling and finishing a run,
/// and resetting the page between runs. Every first-run flow goes through the scan first:
/// the review screen needs the per-file outcome before a single file is copied.
/// </summary>
public partial class Ingest
{
    /// <summary>Lists the offline batches saved under the library root.</summary>
    private async Task LoadOfflineBatchesAsync()
    {
        // The same fallback as LoadLibraryVolumeAsync, so the batch list and the space gauges read
        // the same root.
        var root = await Settings.GetValueAsync("LibraryRoot") ?? IngestDefaults.DefaultLibraryRoot();
        _offlineBatches = OfflineFolder.List(root);
    }

    /// <summary>
    /// Sort-in from a saved offline batch: scans the batch's folder the same way the import
    /// flow scans a card.
    /// </summary>
    private Task BeginSortInAsync(OfflineBatch batch) => ScanSourceAsync(
        batch.Path, L["Ingest_OfflineBatchTitleFormat", batch.SavedAt.ToString("g", CultureInfo.CurrentCulture)].Value,
        null, true);

    /// <summary>
    /// The runner's state changed — possibly on the runner's thread. A run that ended while
    /// this page showed it lands on the summary; anything else just renders.
    /// </summary>
    private void OnRunnerChanged()
    {
        // The runner clears Current when a run ends; only a page still showing Importing moves on
        // to the summary.
        if (_view == IngestView.Importing && Runner.Current == null)
        {
            InvokeAsync(FinishImport);
            return;
        }
        RequestRender(false);
    }

    private void FinishImport()
    {
        // Re-checked on the renderer's thread, because a reset may have changed the view after
        // OnRunnerChanged queued this.
        if (_view != IngestView.Importing)
        {
            return;
        }
        if (Runner.Failure != null)
        {
            // The run failed — back to the review the user came from.
            Toasts.Error(L["Ingest_ImportFailed"], ActiveSourceName);
            BackToReview();
        }
        else
        {
            _view = IngestView.Summary;
            // Lightroom only follows a catalogued run that imported something.
            if (!_offline && _shootingId is { } shootingId && Runner.LastResult is { ImportedCount: > 0 } result)
            {
                // More than one shooting when files were split off the chosen one: the
                // follow-up follows the result, not the selector.
                var runToken = _runNumber;
                IReadOnlyList<Guid> shootingIds = result.ShootingIds.Count > 0
                    ? result.ShootingIds
                    : [shootingId];
                // Not awaited, so the summary renders at once while the shooting lookups and
                // Lightroom run behind it.
                InvokeAsync(() => FollowTheSplitAsync(shootingIds, runToken));
            }
        }
        StateHasChanged();
    }

    /// <summary>
    /// A note for the Summary when the run's files went to more than one shooting.
    /// </summary>
    private string? SplitHint
    {
        get
        {
            var result = Runner.LastResult;
            return result is { ShootingIds.Count: > 1 } ? L["Ingest_ClipsWentToVideoShoot"].Value : null;
        }
    }

    /// <summary>
    /// Loads the run's shootings and offers the first non-video one to Lightroom Looks —
    /// guarded against a newer run landing meanwhile.
    /// </summary>
    private async Task FollowTheSplitAsync(IReadOnlyList<Guid> shootingIds, int runToken)
    {
        var imported = new List<Shooting>(shootingIds.Count);
        try
        {
            foreach (var id in shootingIds)
            {
                var shooting = await ShootingRepository.GetByIdAsync(id);
                if (shooting != null)
                {
                    imported.Add(shooting);
                }
            }
        }
        catch (Exception)
        {
            // Any lookup failure drops the Lightroom follow-up; the summary already shows.
            return;
        }
        // ResetRunState bumps _runNumber, so a follow-up from an earlier run stops here.
        if (runToken != _runNumber)
        {
            return;
        }
        // Video shootings are never offered; when every shooting is video, no follow-up starts.
        var lead = imported.Find(shooting => shooting.Kind != ShootingKind.Video);
        var lightroom = lead == null
            ? Task.CompletedTask
            : AskForLooksAsync(lead.Id, runToken);
        // Renders the split hint now rather than waiting for Lightroom, which may take a while.
        StateHasChanged();
        await lightroom;
    }

    /// <summary>
    /// Hands a freshly imported shooting to Lightroom Looks. When that needs switching the open
    /// catalog the operator is asked first; declining renders once Lightroom quits.
    /// </summary>
    private async Task AskForLooksAsync(Guid shootingId, int runToken)
    {
        if (Looks == null)
        {
            return;
        }
        try
        {
            var result = await Looks.RenderAsync(shootingId, false);
            if (result.Status == LightroomLooksStatus.OtherCatalogOpen)
            {
                var confirmed = await Dialogs.ConfirmAsync(
                    L["Ingest_LooksSwitchTitle"].Value,
                    L["Ingest_LooksSwitchText", result.OpenCatalog ?? L["Lightroom_AnotherCatalog"].Value].Value,
                    new ConfirmDialogOptions
                    {
                        ConfirmText = L["Ingest_LooksSwitchAction"].Value,
                        CancelText = L["Ingest_LooksWaitAction"].Value
                    });
                if (confirmed.Confirmed != true)
                {
                    // The request is left with the Looks service, and this page shows no notice
                    // for it.
                    Looks.RenderWhenLightroomQuits(shootingId);
                    return;
                }
                // The second call passes true, which is made only after the operator confirmed the
                // switch.
                result = await Looks.RenderAsync(shootingId, true);
            }
            // The confirm dialog can stay open across a reset, so the run token is checked again
            // before writing the notice.
            if (runToken != _runNumber)
            {
                return;
            }
            _looksNotice = result.Status switch
            {
                LightroomLooksStatus.NotInstalled or
                LightroomLooksStatus.PluginOutdated or
                LightroomLooksStatus.NoTemplate => LooksNotice.NeedsLightroom,
                LightroomLooksStatus.DidNotStart => LooksNotice.DidNotStart,
                _ => LooksNotice.None
            };
            StateHasChanged();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Preview rendering is optional; the import itself already succeeded.
        }
    }

    /// <summary>Asks before navigating away from a running scan.</summary>
    private async ValueTask ConfirmLeavingRunAsync(LocationChangingContext context)
    {
        if (!BlocksNavigation(_view))
        {
            return;
        }
        var confirmed = await Dialogs.ConfirmAsync(
            L["Ingest_LeaveScanTitle"].Value,
            L["Ingest_LeaveScanText"].Value,
            new ConfirmDialogOptions { ConfirmText = L["Ingest_LeaveConfirm"].Value, CancelText = L["Ingest_LeaveStay"].Value, Destructive = true });
        if (confirmed.Confirmed != true)
        {
            context.PreventNavigation();
        }
    }

    /// <summary>Only the scan has no background successor to be mid-way through.</summary>
    internal static bool BlocksNavigation(IngestView view) => view == IngestView.Scanning;

    /// <summary>
    /// Review step: builds the import set straight from the scan (no second directory walk),
    /// then hands it to the app-owned runner — the run outlives this page. Starting during a
    /// scan stops the scan first and imports what it found so far.
    /// </summary>
    private async Task StartImportAsync()
    {
        if (_view == IngestView.Importing || (!_offline && _shootingId == null))
        {
            // Re-checked here because the click can race a view change that hasn't disabled the
            // button yet.
            return; // already running, or no target: the button is disabled then
        }
        if (_view == IngestView.Scanning)
        {
            // Set before the await so a second click in between returns at the first guard.
            _view = IngestView.Importing;
            _cancellation?.Cancel();
            if (_scanCompletion != null)
            {
                // The walk must finish unwinding so _scanTiles and _scanFiles hold everything
                // found up to the cancel.
                await _scanCompletion.Task;
            }
        }
        var selection = BuildImportSelection();
        if (selection == null || selection.Items.Count == 0)
        {
            BackToReview();
            return;
        }
        // Read before the awaits, because the toggles stay live on screen while the import starts.
        var move = MovesSourceFiles;
        _view = IngestView.Importing;
        try
        {
            selection = await AcceptReturningAsync(selection);
        }
        catch (Exception ex) when (CatalogReachability.IsUnreachable(ex, CancellationToken.None))
        {
            // The catalog went away between scan and start.
            Toasts.Error(L["Ingest_CatalogLost"], ActiveSourceName);
            BackToReview();
            return;
        }
        var started = _offline
            ? Runner.TryStartOffline(selection, ActiveSourceName)
            : Runner.TryStart(selection, _shootingId!.Value, ActiveSourceName, move, true);
        // The runner accepts one run at a time; a refusal returns to the review with the selection
        // still intact.
        if (!started)
        {
            Toasts.Error(L["Ingest_ImportBusy"], ActiveSourceName);
            BackToReview();
        }
    }

    /// <summary>
    /// Applies the two bulk returning decisions: restoring binned files is one repository
    /// call, and re-importing purged ones is a flag on the selection.
    /// </summary>
    private async Task<IngestScanResult> AcceptReturningAsync(IngestScanResult selection)
    {
        if (_restoreFromBin && selection.InBinCount > 0)
        {
            var restored = await BinRestore.RestoreAsync(AssetBinRepository, selection);
            // The binned files are home again, so their returning decision is settled.
            selection = selection.Accepting(ReturningKind.InBin);
            // Reports restored files that landed in a binned shooting, so the user knows where
            // they went.
            if (restored.InBinShooting > 0)
            {
                Toasts.Warning(
                    L["Ingest_RestoredIntoBinShootingFormat", restored.InBinShooting].Value,
                    ActiveSourceName);
            }
        }
        // Purged files rejoin only through this flag; no repository call happens for them here.
        return _reimportPurged ? selection.Accepting(ReturningKind.Purged) : selection;
    }

    /// <summary>
    /// The selected slice of the scanned walk, in walk order — every file the user did not
    /// tick is skipped before a single byte moves, and no source folder is re-walked.
    /// </summary>
    private IngestScanResult? BuildImportSelection()
    {
        if (_sourceRoot is not { } sourceRoot || _scanFiles is not { } scanFiles)
        {
            return null;
        }
        var items = new List<IngestScanItem>();
        var seenInBatch = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in scanFiles)
        {
            // Skips a file the walk listed but the scanner never answered, since it has no hash to
            // import under.
            if (!_scanTiles.TryGetValue(file.SourcePath, out var tile))
            {
                continue;
            }
            // Ticked files, returning files the user chose to take back, and — when sorting
            // in — every known file go into the run.
            var selected = _selectedPaths.ContainsKey(file.SourcePath);
            var returningChoice = tile.Returning switch
            {
                ReturningKind.InBin => _restoreFromBin,
                ReturningKind.Purged => _reimportPurged,
                _ => false
            };
            if (!selected && !returningChoice && !(_sortingIn && tile.IsKnown))
            {
                continue;
            }
            // Only the first copy of the content in this batch imports; later identical copies
            // and known files count as duplicates.
            var duplicate = tile.IsKnown || !seenInBatch.Add(tile.ContentHash);
            items.Add(new IngestScanItem(file, tile.ContentHash, duplicate, tile.Returning));
        }
        // UnreadablePaths is empty because the runner only needs the chosen items.
        return new IngestScanResult
        {
            SourceRoot = sourceRoot,
            Items = items,
            UnreadablePaths = []
        };
    }

    /// <summary>Cancels the running import, or the running scan.</summary>
    private void CancelRun()
    {
        if (_view == IngestView.Importing)
        {
            Runner.Cancel();
        }
        else
        {
            _cancellation?.Cancel();
        }
    }

    /// <summary>Back to the device list with a clean state; a running import is not touched.</summary>
    private async Task ResetToDevicesAsync()
    {
        _view = IngestView.Devices;
        ResetRunState();
        _activeDevice = null;
        _sourceName = null;
        _sourceRoot = null;
        _sortingIn = false;
        await LoadOfflineBatchesAsync();
    }

    private void ResetRunState()
    {
        _scan = null;
        _progress = null;
        _shootingId = null;
        _moveSourceFiles = false;
        _offline = false;
        _restoreFromBin = false;
        _reimportPurged = false;
        _purgedCount = 0;
        _purgedBytes = 0;
        _looksNotice = LooksNotice.None;
        // Invalidates every pending follow-up from the previous run.
        _runNumber++;
        _newShooting = null;
        _scanFiles = null;
        _tileBatches = [];
        _scanTiles.Clear();
        _failedThumbnails.Clear();
        _knownLocations = new Dictionary<string, KnownLocation>(StringComparer.Ordinal);
        // Also clears the range anchor, so shift-click cannot reach back into an earlier scan's
        // paths.
        SelectNone();
    }

    /// <summary>Back to the review the user came from, by what is still in memory.</summary>
    private void BackToReview() => _view = _scan == null ? IngestView.Devices : IngestView.Review;

    /// <summary>
    /// Disposes a run's cancellation source and clears the field — but only while it is still
    /// the one the field names, so a replacement started meanwhile keeps its own.
    /// </summary>
    private void ReleaseCancellation(CancellationTokenSource cancellation)
    {
        // Disposed regardless; only clearing the field depends on the reference still matching.
        cancellation.Dispose();
        if (ReferenceEquals(_cancellation, cancellation))
        {
            _cancellation = null;
        }
    }
}

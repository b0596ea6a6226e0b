using System.Collections.Concurrent;
using System.Diagnostics;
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

namespace ZalviRel.UI.Pages.Import;

public partial class Ingest
{
    /// <summary>
    /// Reads one source and stops — no import, no catalog write — landing on
    /// <see cref="IngestView.Review"/> with the scanner's answer on it. Binding a shooting,
    /// creating one, and the move toggle all live on the review screen, so no selection has
    /// to precede this call. Does nothing unless the page shows the device list.
    /// </summary>
    private async Task ScanSourceAsync(
        string sourceRoot, string sourceName, RemovableDevice? device, bool sortIn = false)
    {
        // Guards against a second source click while a scan or import is on screen.
        if (_view != IngestView.Devices)
        {
            return;
        }
        _view = IngestView.Scanning;
        ResetRunState();
        _activeDevice = device;
        _sourceName = sourceName;
        _sourceRoot = sourceRoot;
        _sortingIn = sortIn;
        // Taken before the library and shooting loads, so the ETA warmup starts counting from
        // here.
        _runStartTimestamp = Stopwatch.GetTimestamp();
        var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        var token = cancellation.Token;
        // Continuations run asynchronously so StartImportAsync never resumes inline inside this
        // finally block.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _scanCompletion = completion;
        try
        {
            // Must run after _sourceRoot is set, because the same-volume check reads it.
            await LoadLibraryVolumeAsync();
            try
            {
                await LoadShootingOptionsAsync();
            }
            catch (Exception ex) when (CatalogReachability.IsUnreachable(ex, token))
            {
                // No catalog to list shootings from — the files will be saved as an offline batch.
                _offline = true;
            }
            // Sorting in needs the catalog — refuse before the source is read.
            if (_offline && _sortingIn)
            {
                Toasts.Error(L["Ingest_SortInNeedsCatalog"], ActiveSourceName);
                _view = IngestView.Devices;
                return;
            }
            // A preselected shooting is applied only when it exists in the freshly loaded options.
            if (!_offline && ShootingId is { } preselected &&
                _shootingOptions.Any(option => option.Value == preselected))
            {
                _shootingId = preselected;
            }

            // Covers a cancel that arrived while the options were loading, before the walk starts.
            if (token.IsCancellationRequested)
            {
                if (_view == IngestView.Scanning)
                {
                    _view = IngestView.Devices;
                }
                return;
            }
            // The walk runs off the UI thread; its progress and observer calls render
            // through RequestRender.
            _scan = await Task.Run(() =>
                IngestService.ScanAsync(
                    sourceRoot, new DelegateProgress<IngestProgress>(OnEngineProgress),
                    new ScanObserver(this), _offline, token), token);

            // Purged files are counted separately; they only join when re-importing is chosen.
            var returningItems = _scan.Items.Where(item =>
                item.Returning == ReturningKind.Purged);
            var returningList = returningItems.ToList();
            _purgedCount = returningList.Count;
            _purgedBytes = returningList.Sum(item => item.File.SizeBytes);
            // Walk callbacks may have selected a file before its final verdict, so known files are
            // forced back to unselected.
            foreach (var item in _scan.Items.Where(item => item.IsKnown))
            {
                if (_scanTiles.TryGetValue(item.File.SourcePath, out var tile))
                {
                    _scanTiles[item.File.SourcePath] = tile with
                    {
                        IsKnown = true,
                        Returning = item.Returning
                    };
                }
                Deselect(item.File);
            }

            // The final answer replaces the list the walk built up as it went.
            _scanFiles = [.. _scan.Items.Select(item => item.File)];
            _tileBatches = [.. _scanFiles.Chunk(GridBatchSize)];
            if (!_offline)
            {
                _knownLocations = await LoadKnownLocationsAsync(_scan, token);
            }

            // Only Scanning moves on to Review; StartImportAsync may already have switched the
            // view to Importing.
            if (_view == IngestView.Scanning)
            {
                _view = IngestView.Review;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            if (_view == IngestView.Scanning)
            {
                _view = IngestView.Devices;
            }
        }
        catch (Exception ex) when (CatalogReachability.IsUnreachable(ex, token))
        {
            // The catalog went away mid-scan: an answer from it would classify everything as
            // new, so the scan is abandoned instead.
            if (_view == IngestView.Scanning)
            {
                Toasts.Error(L["Ingest_CatalogLost"], ActiveSourceName);
                _view = IngestView.Devices;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (_view == IngestView.Scanning)
            {
                Toasts.Error(L["Ingest_ScanFailed"], ActiveSourceName);
                _view = IngestView.Devices;
            }
        }
        finally
        {
            ReleaseCancellation(cancellation);
            // Always signalled, whether the scan succeeded, failed or was cancelled, so a waiting
            // import never hangs.
            completion.TrySetResult();
        }
    }
}

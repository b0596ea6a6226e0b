/*
 * Loads one shooting by the route id, together with its assets, backup state, host presence,
 * copies and gallery status, and renders it as a set of cards built by hand on a
 * RenderTreeBuilder. LoadAsync is the central refresh, and many actions end by calling it. Each
 * call bumps _loadGeneration, so export and render watchers started by an older load are thrown
 * away. Catalog change events are debounced through ScheduleReload into one delayed reload, which
 * is skipped while the edit form is open or an editor operation runs. Busy flags guard each action
 * against running twice and disable the matching buttons, and child cards share _editorBusy
 * through Busy and BusyChanged. Optional services are resolved in OnInitialized and stay null when
 * absent, which hides their cards; Dispose unhooks events, watchers and pending reloads.
 */
using ZalviRel.Core.Authentication;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Delivery;
using ZalviRel.Core.Editing;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Ingest.Folders;
using ZalviRel.Core.Media.Publishing;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Collections;
using ZalviRel.Core.Models.Hosts;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Media.Checks;
using ZalviRel.Core.Storage;
using ZalviRel.Core.Storage.GoogleDrive;
using ZalviRel.Interfaces.Archive;
using ZalviRel.Interfaces.Delivery;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.Interfaces.Repositories.Hosts;
using ZalviRel.Interfaces.Storage.GoogleDrive;
using ZalviRel.Interfaces.Work;
using ZalviRel.UI.Components;
using ZalviRel.UI.Components.Gallery;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Pages.Library;
using ZalviRel.UI.Services;
using ZalviRel.UI.Services.Editing;
using ZalviRel.UI.Services.Platform;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using BlazorBlueprint.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Net.Http;

namespace ZalviRel.UI.Pages.Editing;

/// <summary>
/// Shows one shooting with its copies, editing and delivery, and lets you edit its master data.
/// </summary>
[Route("/shootings/{Id:guid}")]
public partial class ShootingDetail : ComponentBase, IDisposable
{
    /// <summary>
    /// Quiet period for the debounced reload. Each new Shootings or Assets change within these 500
    /// ms cancels the waiting task and starts a new wait. For example, five changes 100 ms apart
    /// lead to a single LoadAsync about 500 ms after the last one.
    /// </summary>
    private static readonly TimeSpan ReloadDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Route value, which the guid constraint on the route guarantees. OnParametersSetAsync reloads
    /// everything whenever it is set, so navigating from one shooting to another reuses the
    /// component with fresh data.
    /// </summary>
    [Parameter] public Guid Id { get; set; }
    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;
    [Inject] private IShootingRepository Repository { get; set; } = default!;
    [Inject] private IShootingCheckRunner Checks { get; set; } = default!;
    [Inject] private IProjectRepository ProjectRepository { get; set; } = default!;
    [Inject] private IClientRepository ClientRepository { get; set; } = default!;
    [Inject] private IAssetRepository AssetRepository { get; set; } = default!;
    [Inject] private IAssetLocationRepository AssetLocationRepository { get; set; } = default!;
    [Inject] private ICaptureOneEditingService EditingService { get; set; } = default!;
    [Inject] private IEditingEndService EditingEnd { get; set; } = default!;
    [Inject] private IDaVinciResolveEditingService ResolveService { get; set; } = default!;
    [Inject] private IEditorLauncher EditorLauncher { get; set; } = default!;
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private IShootingFolderService Folders { get; set; } = default!;
    [Inject] private DialogService Dialogs { get; set; } = default!;
    [Inject] private IServiceProvider Services { get; set; } = default!;
    /// <summary>
    /// Resolved with GetService in OnInitialized and null when no implementation is registered.
    /// UsesLightroom and the choice between the Lightroom card and the Capture One card depend on
    /// whether it is null.
    /// </summary>
    private ILightroomEditingService? LightroomEditing { get; set; }

    /// <summary>Photos go through Lightroom when it is the chosen editor and available here.</summary>
    private bool UsesLightroom => _photoEditor == PhotoEditor.LightroomClassic && LightroomEditing is not null;

    /// <summary>
    /// Optional and resolved in OnInitialized. When null, the media cache row is not rendered and
    /// PublishMediaAsync returns at once.
    /// </summary>
    private IMediaCachePublisher? MediaPublisher { get; set; }
    /// <summary>
    /// Supplies the SessionId and DisplayName that identify this session as the owner of an editing
    /// lock.
    /// </summary>
    [Inject] private Services.Editing.EditingSessionProvider Session { get; set; } = default!;
    [Inject] private ICatalogNotifier Notifier { get; set; } = default!;
    [Inject] private IBackgroundActivity Activity { get; set; } = default!;
    /// <summary>
    /// Optional and resolved in OnInitialized. Here it is used only to stamp the shooting after a
    /// media publish in which no file failed.
    /// </summary>
    private IHostWorkRepository? Work { get; set; }
    [Inject] private IGoogleDriveStorage Drive { get; set; } = default!;
    [Inject] private IHostInventoryRepository HostInventory { get; set; } = default!;
    [Inject] private IArchiveDriveScanner DriveScanner { get; set; } = default!;
    [Inject] private IArchiveTargetRepository ArchiveTargets { get; set; } = default!;
    [Inject] private ICollectionRepository CollectionRepository { get; set; } = default!;
    [Inject] private PortfolioAvailability Portfolio { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// Null both when the portfolio is unavailable and when no delivery service is registered. The
    /// delivery card and both delivery actions check for null before doing anything.
    /// </summary>
    private IShootingDeliveryService? Delivery { get; set; }
    /// <summary>
    /// Last fetched gallery status. Null means no gallery exists yet: the card then shows the
    /// no-gallery text, the main button reads "create" and the mail button is hidden. It is
    /// refreshed in LoadAsync and after a successful delivery.
    /// </summary>
    private ShootingDeliveryStatus? _delivery;
    private bool _deliveryBusy;

    private Shooting? _shooting;
    private IReadOnlyList<ShootingPresence> _presence = [];
    /// <summary>
    /// Per-place summary of the current assets' copies, built in LoadCopiesAsync.
    /// </summary>
    private IReadOnlyList<ShootingCopyPlace> _copies = [];
    /// <summary>
    /// Display names keyed by archive target id or host id. Entries are filled only for the place
    /// kinds that actually occur in _copies.
    /// </summary>
    private Dictionary<Guid, string> _copyPlaceNames = new();
    /// <summary>
    /// Keyed by asset id. MissingOriginalsForEditing counts every non-audio asset that has an entry
    /// here.
    /// </summary>
    private IReadOnlyDictionary<Guid, AssetOriginState> _assetOrigins = new Dictionary<Guid, AssetOriginState>();
    private HashSet<Guid> _connectedDrives = new();
    /// <summary>
    /// Working copy of the shooting while the edit form is open. A non-null value renders the edit
    /// card and blocks debounced reloads. LoadAsync clears it, which closes the form.
    /// </summary>
    private Shooting? _editing;
    private IReadOnlyList<Asset> _assets = [];
    /// <summary>
    /// Either _assets itself or its filtered subset. ApplyAssetFilter is the only place that
    /// recomputes it, so every assignment to _assets must be followed by a call to
    /// ApplyAssetFilter.
    /// </summary>
    private IReadOnlyList<Asset> _visibleAssets = [];
    private ShootingBackupState _backupState;
    private IReadOnlyList<SelectOption<Guid?>> _projectOptions = [];
    private IReadOnlyList<SelectOption<Guid?>> _clientOptions = [];
    private bool _loading = true;
    private bool _onlyWithoutEdited;
    private bool _notFound;
    /// <summary>
    /// True only when editors can be launched here and the editing service reports working moves as
    /// enabled. It decides between the include-all checkbox and a hint in the Capture One card.
    /// </summary>
    private bool _workingMoveEnabled;
    /// <summary>
    /// Reset by every LoadAsync to true when nothing is picked. With zero picks, all assets go to
    /// Capture One and the checkbox is disabled.
    /// </summary>
    private bool _includeAllAssets;
    /// <summary>
    /// Set while files move or an editor opens, including by child cards through BusyChanged. While
    /// it is set, debounced reloads, export and render relinks, and the editor buttons all stand
    /// still.
    /// </summary>
    private bool _editorBusy;
    /// <summary>
    /// Set to LightroomClassic on every parameter change. Nothing else on this page assigns it.
    /// </summary>
    private PhotoEditor _photoEditor;
    /// <summary>
    /// Incremented at the start of every LoadAsync. The watcher setup compares the value it
    /// captured with this one, so a load that finishes after a newer one started installs no
    /// watcher.
    /// </summary>
    private int _loadGeneration;
    private bool _saving;
    private WorkingMoveProgress? _moveProgress;
    private MediaPublishProgress? _publishProgress;
    private MediaPublishResult? _publishResult;
    private bool _publishing;
    private bool _collectionBusy;
    private IDisposable? _exportWatcher;
    private IDisposable? _renderWatcher;
    private bool _disposed;
    /// <summary>
    /// Environment.TickCount64 value, in milliseconds, of the last move-progress render.
    /// CreateMoveProgress uses it for throttling.
    /// </summary>
    private long _lastMoveRender;
    private bool _driveConnected;
    /// <summary>
    /// Cancels the pending delayed reload. It is replaced on every ScheduleReload and disposed in
    /// Dispose.
    /// </summary>
    private CancellationTokenSource? _reload;

    /// <summary>The minimum time between two progress renders while files move.</summary>
    internal const int MoveRenderIntervalMs = 100;

    /// <summary>Sends the whole gallery to the online portfolio; creates it first when needed.</summary>
    private async Task DeliverAsync()
    {
        // The busy flag prevents a second delivery while one is still in flight, for example on a
        // double click before the disabled button has re-rendered.
        if (_shooting is null || Delivery is null || _deliveryBusy)
        {
            return;
        }

        // Set before the first await, so a second call that arrives during the request returns at
        // the guard above.
        _deliveryBusy = true;
        var title = L["Delivery_Title"];

        try
        {
            var result = await Delivery.DeliverAsync(Id);

            switch (result.Outcome)
            {
                case ShootingDeliveryOutcome.Created:
                case ShootingDeliveryOutcome.Updated:
                    // Created and Updated both mean the gallery exists, so the status is fetched
                    // again to show the new link and counts.
                    Toasts.Success(L["Delivery_GalleryReadyFormat", result.Items], title);
                    _delivery = await Delivery.GetStatusAsync(Id);
                    break;

                case ShootingDeliveryOutcome.NoKeepers:
                    Toasts.Warning(L["Delivery_NoKeepers"], title);
                    break;

                // Any other outcome counts as a failure and gets the generic error toast.
                default:
                    Toasts.Error(L["Delivery_Failed"], title);
                    break;
            }
        }
        catch (HttpRequestException)
        {
            // Only HTTP failures are turned into a toast. Other exceptions propagate after the
            // finally block has cleared the busy flag.
            Toasts.Error(L["Delivery_Failed"], title);
        }
        finally
        {
            // Cleared on every path, so the card's buttons become usable again even after an
            // error.
            _deliveryBusy = false;
        }
    }

    /// <summary>
    /// Sends the client an e-mail with the link to the gallery. Asks first and names the addressee.
    /// </summary>
    private async Task SendClientMailAsync()
    {
        if (_shooting is not { } shooting || Delivery is null || _deliveryBusy)
        {
            return;
        }

        // The shooting's own client wins, otherwise the project's one.
        var client = shooting.Client ?? shooting.Project?.Client;
        // Trimming turns a whitespace-only address into an empty string, so the check below falls
        // back to a name. For example, Email "  " with client name "Studio X" gives recipient
        // "Studio X"; with no client at all, the shooting title is used.
        var address = client?.Email?.Trim();
        var recipient = string.IsNullOrEmpty(address) ? client?.Name ?? shooting.Title : address;

        // The dialog comes before the busy flag is set, so cancelling leaves no state changed.
        var confirmed = await Dialogs.ConfirmAsync(
            L["Delivery_SendClientMail"],
            L["Delivery_ConfirmMailFormat", recipient],
            new ConfirmDialogOptions
            {
                ConfirmText = L["Delivery_SendClientMail"],
                CancelText = L["Action_Cancel"]
            });

        if (!confirmed.Confirmed)
        {
            return;
        }

        _deliveryBusy = true;
        var title = L["Delivery_Title"];

        try
        {
            var result = await Delivery.SendClientMailAsync(Id);

            switch (result.Outcome)
            {
                case ClientMailOutcome.Sent:
                    // Prefers the addressee the service reports over the one guessed locally
                    // above.
                    Toasts.Success(L["Delivery_MailQueuedFormat", result.Recipient ?? recipient], title);
                    break;

                case ClientMailOutcome.NoGallery:
                    Toasts.Warning(L["Delivery_NoGallery"], title);
                    break;

                case ClientMailOutcome.NoClientEmail:
                    Toasts.Warning(L["Delivery_NoClientEmail"], title);
                    break;

                case ClientMailOutcome.NoMailServer:
                    Toasts.Warning(L["Delivery_NoMailServer"], title);
                    break;

                default:
                    Toasts.Error(L["Delivery_Failed"], title);
                    break;
            }
        }
        catch (HttpRequestException)
        {
            Toasts.Error(L["Delivery_Failed"], title);
        }
        finally
        {
            _deliveryBusy = false;
        }

        // Reloads whatever the outcome, so the card shows the current mail state (DeliveredAt)
        // from the fresh status.
        await LoadAsync();
    }

    /// <summary>Bundles the shooting's keepers into a collection and opens the collections.</summary>
    private async Task CreateCollectionAsync()
    {
        // Takes a snapshot so that a reload replacing _shooting during the awaits below does not
        // mix two shootings.
        var shooting = _shooting;

        if (shooting is null || _collectionBusy)
        {
            return;
        }

        _collectionBusy = true;

        try
        {
            // Keepers are the loaded assets with EditorPick.Picked. Trashed assets are never among
            // them because LoadAsync queries with ExcludeTrashed.
            var keepers = _assets
                .Where(asset => asset.EditorPick == EditorPick.Picked)
                .Select(asset => asset.Id)
                .ToList();

            // Returns without a toast; the finally block still clears the busy flag. The header
            // button is already disabled when PickedCount is 0.
            if (keepers.Count == 0)
            {
                return;
            }

            // Both live and deleted collections are read, so the new slug collides with neither.
            var taken = await CollectionRepository.GetAllAsync();
            var deleted = await CollectionRepository.GetDeletedAsync();

            var collection = new Collection
            {
                Slug = Collection.UniqueSlug(shooting.Title, [.. taken, .. deleted]),
                Visibility = CollectionVisibility.Private,
                ClientId = shooting.ClientId ?? shooting.Project?.ClientId,
                Texts =
                [
                    new CollectionText { Culture = "de", Title = shooting.Title },
                    new CollectionText { Culture = "en", Title = shooting.Title }
                ]
            };

            await CollectionRepository.AddAsync(collection);
            // Items are attached only after the collection has been added, by its Id.
            await CollectionRepository.AddItemsAsync(collection.Id, keepers);

            Toasts.Success(
                L["Shooting_CollectionCreatedFormat", keepers.Count],
                L["Shooting_CreateCollection"]);

            // Relative path, resolved by NavigationManager against the app's base URI.
            Navigation.NavigateTo("collections");
        }
        finally
        {
            _collectionBusy = false;
        }
    }

    /// <summary>Renders every visible asset of the shooting to the media cache.</summary>
    private async Task PublishMediaAsync()
    {
        if (MediaPublisher is null || _publishing)
        {
            return;
        }

        // Clears the previous run's progress and summary so the button and hint start fresh.
        _publishing = true;
        _publishProgress = null;
        _publishResult = null;
        // Registers a background job so the run also shows up in the app's activity list. The
        // shooting title serves as its label, or an empty string when no shooting is loaded.
        var job = Activity.Start(BackgroundJobKind.MediaPublish, _shooting?.Title ?? string.Empty);

        try
        {
            // Progress<T> invokes the callback through the synchronization context captured here.
            // InvokeAsync still makes sure the render happens on the component's dispatcher.
            var result = await MediaPublisher.PublishShootingAsync(
                Id,
                new Progress<MediaPublishProgress>(progress =>
                {
                    _publishProgress = progress;
                    Activity.Report(job, progress.Done, progress.Total, progress.FileName);
                    // Shows every file as it gets done.
                    _ = InvokeAsync(StateHasChanged);
                }));
            // Kept after the run ends, so the published, skipped, unsupported and failed counts
            // stay visible under the button.
            _publishResult = result;

            // The shooting is stamped only when no file failed.
            if (Work is not null && _publishResult is { Failed: 0 })
            {
                await Work.SetMediaPublishedAsync(Id, DateTime.UtcNow);
            }

            // Finishes the job without an error code.
            Activity.Finish(job);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // Marks the job as failed with this code before the toast is shown.
            Activity.Finish(job, "mediapublish.failed");
            Toasts.Error(L["MediaPublish_Failed"], L["MediaPublish_Label"]);
        }
        finally
        {
            _publishing = false;
            // Only the live progress is cleared; the button text therefore returns to its idle
            // label, while the result summary remains.
            _publishProgress = null;
        }
    }

    /// <summary>Watches the shooting's export folders, so new assets turn up while it stays open.</summary>
    private async Task ManageExportWatcherAsync(int generation)
    {
        // A newer LoadAsync has started since this one, so its own call will decide about the
        // watcher.
        if (generation != _loadGeneration)
        {
            return;
        }

        // The old watcher is dropped first, so a shooting that is no longer locked here ends up
        // with none.
        _exportWatcher?.Dispose();
        _exportWatcher = null;

        // Watching only makes sense while this session on this host holds the lock and the
        // platform can launch editors; otherwise no watcher stays.
        if (_shooting is null || !IsEditingLocked || IsLockHeldElsewhere || !EditorLauncher.IsSupported)
        {
            return;
        }

        // Catches exports that moved since the last look, before live watching begins.
        await RelinkExportsAsync();

        var watcher = await EditingService.WatchExportsAsync(Id, OnExportsChanged);

        // The await above may have let the page be disposed or a newer load start. In that case
        // the freshly created watcher is released right away instead of being kept.
        if (_disposed || generation != _loadGeneration)
        {
            watcher?.Dispose();
            return;
        }

        // Disposes again in case another watcher was stored while this method awaited.
        _exportWatcher?.Dispose();
        _exportWatcher = watcher;
    }

    /// <summary>Marshals export changes to the UI thread.</summary>
    private void OnExportsChanged() => _ = InvokeAsync(async () =>
    {
        // Never re-points rows while the editor still moves the files.
        if (_disposed || _editorBusy)
        {
            return;
        }

        // Relinking goes through the same path as the initial pass, so a change event costs a
        // query only when rows really moved.
        await RelinkExportsAsync();
        StateHasChanged();
    });

    /// <summary>Re-points kept export rows at files that moved, then shows the new paths.</summary>
    private async Task RelinkExportsAsync()
    {
        try
        {
            // Returns how many asset rows now point at new files; zero means there is nothing to
            // refresh.
            var moved = await EditingService.LinkExportsAsync(Id);

            if (moved > 0)
            {
                // Re-queries with the same filter LoadAsync uses, so the grid keeps excluding
                // trashed assets.
                _assets = await AssetRepository.QueryAsync(new AssetQuery
                {
                    ShootingId = Id,
                    ExcludeTrashed = true
                });
                // Recomputes the visible list and all counts from the new rows.
                ApplyAssetFilter();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The next paint shows whatever the disk still holds.
        }
    }

    /// <summary>Watches the shooting's render folders, so recorded clips turn up while it stays open.</summary>
    private async Task ManageRenderWatcherAsync(int generation)
    {
        // A newer load has started, so its own call owns the watcher decision.
        if (generation != _loadGeneration)
        {
            return;
        }

        _renderWatcher?.Dispose();
        _renderWatcher = null;

        // Same conditions as the export watcher, and additionally at least one video or audio
        // asset; a shooting without clips gets no render watcher.
        if (_shooting is null || !IsEditingLocked || IsLockHeldElsewhere || !EditorLauncher.IsSupported
            || ClipCount == 0)
        {
            return;
        }

        await RelinkRendersAsync();

        // The await may let disposal or a newer load happen, which the check below handles.
        var watcher = await ResolveService.WatchRendersAsync(Id, OnRendersChanged);

        if (_disposed || generation != _loadGeneration)
        {
            // Releases the watcher that has just become stale.
            watcher?.Dispose();
            return;
        }

        // Replaces any watcher stored while this method awaited.
        _renderWatcher?.Dispose();
        _renderWatcher = watcher;
    }

    /// <summary>Marshals render changes to the UI thread.</summary>
    private void OnRendersChanged() => _ = InvokeAsync(async () =>
    {
        // Same guards as for exports: the page is gone, or an editor operation is moving files.
        if (_disposed || _editorBusy)
        {
            return;
        }

        await RelinkRendersAsync();
        StateHasChanged();
    });

    /// <summary>Re-points kept clip rows at renders that turned up or moved, then shows them.</summary>
    private async Task RelinkRendersAsync()
    {
        try
        {
            // Count of clip rows that were re-pointed; only a positive count triggers a re-query.
            var moved = await ResolveService.LinkRendersAsync(Id);

            if (moved > 0)
            {
                // Same query as LoadAsync, so trashed assets stay hidden.
                _assets = await AssetRepository.QueryAsync(new AssetQuery
                {
                    ShootingId = Id,
                    ExcludeTrashed = true
                });
                ApplyAssetFilter();
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The next paint shows whatever the disk still holds.
        }
    }

    /// <summary>
    /// Takes the shooting's editing lock for this session. Fails when another session owns it;
    /// the reloaded view explains who has it.
    /// </summary>
    /// <param name="takeOver">Grab a lock that is held elsewhere anyway.</param>
    private async Task<bool> TryAcquireEditingLockAsync(bool takeOver)
    {
        // Without a loaded shooting there is nothing to lock.
        if (_shooting is null)
        {
            return false;
        }

        // The lock is recorded with this session's id and display name and this host's id.
        // takeOver decides whether a lock held elsewhere may be replaced.
        var acquired = await Repository.TryAcquireEditingLockAsync(
            Id, Session.SessionId, Session.DisplayName, takeOver, HostIdentity.Id);

        if (!acquired)
        {
            // Reloading also resets the view from the lock owner's point of view, for example
            // hiding the end button.
            await LoadAsync();

            // The reload brings the current owner's name.
            Toasts.Error(L["Editing_LockedMessage", _shooting?.EditingLockOwnerName ?? string.Empty], L["Editing_LockedTitle"]);

            return false;
        }

        // Works on with the shooting as the lock left it.
        var lockedShooting = await Repository.GetByIdAsync(Id);
        // Keeps the old copy when the re-read finds nothing.
        _shooting = lockedShooting ?? _shooting;

        return true;
    }

    /// <summary>Grabs a lock that another session holds, after asking.</summary>
    private async Task TakeOverEditingAsync()
    {
        // No take-over while an editor operation of this page is running.
        if (_shooting is null || _editorBusy)
        {
            return;
        }

        // A fresh read, so that IsLockedByOther judges the lock as it is now and not as it was at
        // the last load.
        var latest = await Repository.GetByIdAsync(Id);
        _shooting = latest ?? _shooting;

        // The dialog appears only for a live lock; an expired lock is taken over without asking.
        // The backup time shown comes from Resolve for video shootings and from Lightroom
        // otherwise.
        if (IsLockedByOther
            && !await LightroomOpenFlow.AskTakeOverAsync(
                Dialogs,
                L,
                _shooting.EditingLockOwnerName,
                _shooting.Kind == ShootingKind.Video ? _shooting.ResolveBackedUpAt : _shooting.LightroomBackedUpAt))
        {
            return;
        }

        // takeOver: true lets the repository replace the other session's lock.
        if (await TryAcquireEditingLockAsync(takeOver: true))
        {
            // Reloading starts the watchers and the heartbeat now that this session holds the
            // lock.
            await LoadAsync();
        }
    }

    /// <summary>
    /// Ends this session's editing: moves the files back and lifts the lock.
    /// </summary>
    private async Task EndEditingAsync()
    {
        // Only the session that holds the lock on this host may end it; a lock held elsewhere must
        // be taken over first.
        if (_shooting is null || _editorBusy || !IsEditingLocked || IsLockHeldElsewhere)
        {
            return;
        }

        _editorBusy = true;
        EditingEndResult result;

        try
        {
            // The progress reporter feeds _moveProgress while files move back.
            result = await EditingEnd.EndEditingAsync(Id, Session.SessionId, CreateMoveProgress());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Toasts.Error(L["Editing_MoveBackFailed"], L["Editing_CardTitle"]);
            // The finally block runs before this return, and the reload below is skipped, so the
            // view keeps its last state after a failed move.
            return;
        }
        finally
        {
            _editorBusy = false;
            _moveProgress = null;
        }

        // The helper turns the result into the toast shown to the user.
        LightroomOpenFlow.ReportEnded(Toasts, L, result, L["Editing_CardTitle"]);
        // Reloading shows the released lock and drops the watchers.
        await LoadAsync();
    }

    private async Task OpenInCaptureOneAsync()
    {
        // Refuses while another editor operation of this page is running.
        if (_shooting is null || _editorBusy)
        {
            return;
        }

        // Asks first when originals are missing for editing.
        var missingOriginals = MissingOriginalsForEditing;

        if (missingOriginals > 0)
        {
            // The count in the message tells the user how many assets lack a reachable original
            // before the files are moved.
            var confirmed = await Dialogs.ConfirmAsync(
                L["Editing_MissingOriginsTitle"],
                L["Editing_MissingOriginsFormat", missingOriginals],
                new ConfirmDialogOptions
                {
                    ConfirmText = L["Editing_OpenInCaptureOne"],
                    CancelText = L["Action_Cancel"]
                });

            if (!confirmed.Confirmed)
            {
                return;
            }
        }

        // Busy is set before the lock is taken, which also blocks debounced reloads during the
        // whole hand-off.
        _editorBusy = true;

        try
        {
            // On refusal, TryAcquireEditingLockAsync has already reloaded and shown who holds the
            // lock. The early return skips the reload at the end.
            if (!await TryAcquireEditingLockAsync(takeOver: false))
            {
                return;
            }

            // _includeAllAssets decides whether only the picks or all assets go to Capture One.
            var result = await EditingService.OpenAsync(Id, _includeAllAssets, CreateMoveProgress());

            // Only these two statuses get a toast; every other status passes silently to the
            // reload below.
            switch (result.Status)
            {
                case CaptureOneOpenStatus.LaunchFailed:
                    Toasts.Error(L["Editing_LaunchFailed"], L["Editing_CardTitle"]);
                    break;

                case CaptureOneOpenStatus.TemplateMissing:
                    Toasts.Error(L["Editing_TemplateMissing"], L["Editing_CardTitle"]);
                    break;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // File-system errors while moving become a toast, and the page is still reloaded
            // afterwards.
            Toasts.Error(L["Editing_OpenFailed"], L["Editing_CardTitle"]);
        }
        finally
        {
            _editorBusy = false;
            _moveProgress = null;
        }

        // Reloads after success or a caught error, so the lock badge and the watchers match the
        // new state.
        await LoadAsync();
    }

    private IProgress<WorkingMoveProgress> CreateMoveProgress()
    {
        // Each report updates _moveProgress, but renders are throttled to at most one per
        // MoveRenderIntervalMs.
        return new Progress<WorkingMoveProgress>(progress =>
        {
            _moveProgress = progress;

            // Renders at most once per interval, but always the final step.
            var complete = progress.TotalFiles > 0 && progress.ProcessedFiles >= progress.TotalFiles;
            var now = Environment.TickCount64;

            // For example, after a render at tick 1000, a report at 1060 is skipped (60 < 100),
            // while one at 1100 renders (100 is not < 100).
            if (!complete && now - _lastMoveRender < MoveRenderIntervalMs)
            {
                return;
            }

            _lastMoveRender = now;
            // InvokeAsync marshals the repaint onto the component's dispatcher.
            _ = InvokeAsync(StateHasChanged);
        });
    }

    private void StartCheck()
    {
        // When TryStart refuses, for example because a check is already running, the user gets a
        // warning instead.
        if (_shooting is not null && !Checks.TryStart(_shooting.Id, _shooting.Title))
        {
            Toasts.Warning(L["Shooting_CheckBusy"], L["Shooting_Check"]);
        }
    }

    /// <summary>The check knows nothing of this page, so it has to tell this page when to paint.</summary>
    private void OnCheckChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// True only while the runner works on this page's shooting; a check of another shooting does
    /// not show here.
    /// </summary>
    private bool CheckRunning => _shooting is { } shooting && Checks.ShootingId == shooting.Id;

    /// <summary>
    /// Shows the running count of files against the total while the runner has a current state,
    /// otherwise the plain label.
    /// </summary>
    private string CheckCaption => Checks.Current is { } current
        ? L["Shooting_CheckRunningFormat", current.Files, current.TotalFiles].Value
        : L["Shooting_Check"].Value;

    private string? CheckOutcome
    {
        get
        {
            // Only the last result that belongs to this shooting is shown; a result of another
            // shooting yields null.
            if (_shooting is null || Checks.LastShootingId != _shooting.Id || Checks.LastResult is not { } result)
            {
                return null;
            }

            // A clean result reports how many files were checked; otherwise it reports mismatched
            // and missing counts.
            var outcome = result.Clean
                ? L["Shooting_CheckCleanFormat", result.Checked].Value
                : L["Shooting_CheckFindingsFormat", result.Mismatched.Count, result.Missing.Count].Value;

            // Unreachable files are appended to either message.
            return result.Unreachable > 0
                ? $"{outcome} {L["Shooting_CheckUnreachableFormat", result.Unreachable].Value}"
                : outcome;
        }
    }

    /// <summary>
    /// Drives the error styling of the outcome text: only a non-clean last result for this shooting
    /// counts.
    /// </summary>
    private bool CheckFailed =>
        _shooting is not null
        && Checks.LastShootingId == _shooting.Id
        && Checks.LastResult is { Clean: false };

    /// <summary>Photos that share their file name with another photo of the shooting.</summary>
    private int AmbiguousNameCount { get; set; }

    /// <summary>
    /// Set in ApplyAssetFilter; it drives the delivery card, the collection button and the
    /// include-all default.
    /// </summary>
    private int PickedCount { get; set; }
    /// <summary>
    /// Counts video and audio assets together. Zero hides the Resolve card and prevents the render
    /// watcher.
    /// </summary>
    private int ClipCount { get; set; }

    /// <summary>
    /// Audio is left out of this count.
    /// </summary>
    private int MissingOriginalsForEditing => _assets.Count(asset => asset is not Audio && _assetOrigins.ContainsKey(asset.Id));

    /// <summary>
    /// Rebuilds the copy summary, the place names, the connected drives and the asset origins from
    /// the copies fetched by LoadAsync.
    /// </summary>
    private async Task LoadCopiesAsync(IReadOnlyList<AssetCopy> shootingCopies)
    {
        // Without a shooting, all copy state is emptied so stale places from an earlier shooting
        // never show.
        if (_shooting is null)
        {
            _copies = [];
            _copyPlaceNames = [];
            _connectedDrives = [];
            _assetOrigins = new Dictionary<Guid, AssetOriginState>();
            return;
        }

        // Only copies of the current assets count, measured against each asset's last change.
        var changedAt = _assets.ToDictionary(asset => asset.Id, asset => asset.LastModified);
        // Copies whose asset is not among the loaded ones, for example trashed assets, are dropped
        // before summarizing.
        var current = shootingCopies.Where(copy => changedAt.ContainsKey(copy.AssetId)).ToList();
        _copies = ShootingCopies.Summarize(current, changedAt);

        // A new dictionary on every load, so names of places that are gone do not linger.
        _copyPlaceNames = new Dictionary<Guid, string>();

        // Archive targets are only read when at least one copy lives on an archive drive.
        if (_copies.Any(place => place.Kind == AssetCopyKind.ArchiveDrive))
        {
            foreach (var target in await ArchiveTargets.GetAllAsync())
            {
                _copyPlaceNames[target.Id] = target.Name;
            }
        }

        // The host list is only read when some copy is held by a host as source.
        if (_copies.Any(place => place.Kind == AssetCopyKind.HostAsSource))
        {
            foreach (var (host, _) in await HostInventory.GetHostsAsync())
            {
                _copyPlaceNames[host.Id] = host.Name;
            }
        }

        // Drive scanning is not available on every platform.
        _connectedDrives = DriveScanner.IsSupported
            ? [.. (await DriveScanner.GetConnectedTargetsAsync()).Select(drive => drive.TargetId)]
            : [];

        // Origins are judged against this installation and the archive drives connected right now.
        _assetOrigins = AssetOrigin.Map(_assets, current, HostIdentity.InstallationId, _connectedDrives);
    }

    private async Task LoadAsync()
    {
        // The captured generation travels to the watcher setup so a superseded load does not
        // install watchers.
        var generation = ++_loadGeneration;
        // Any open edit is discarded; reloads are therefore suppressed while editing, and
        // SaveCoreAsync relies on this to close the form.
        _editing = null;
        _shooting = await Repository.GetByIdAsync(Id);
        _notFound = _shooting is null;

        // Stays empty when no shooting is found, so LoadCopiesAsync gets a valid list.
        var copies = (IReadOnlyList<AssetCopy>)Array.Empty<AssetCopy>();

        if (_shooting is null)
        {
            // A missing shooting empties assets and counts and falls back to NoAssets, so the
            // not-found view has no leftovers.
            _assets = [];
            ApplyAssetFilter();
            _backupState = ShootingBackupState.NoAssets;
            _presence = [];
        }
        else
        {
            // The four queries are independent and are started together rather than one after
            // another.
            var assetsTask = AssetRepository.QueryAsync(new AssetQuery { ShootingId = Id, ExcludeTrashed = true });
            var statesTask = Repository.QueryBackupStatesAsync(shootingId: Id);
            var presenceTask = HostInventory.GetPresenceForShootingAsync(Id);
            var copiesTask = AssetLocationRepository.GetCopiesAsync(shootingId: Id);

            // After WhenAll every task has completed, so the awaits below only unwrap the results.
            await Task.WhenAll(assetsTask, statesTask, presenceTask, copiesTask);

            _assets = await assetsTask;
            ApplyAssetFilter();
            // A shooting with no backup state entry counts as NoAssets.
            _backupState = (await statesTask).GetValueOrDefault(Id, ShootingBackupState.NoAssets);
            _presence = await presenceTask;
            copies = await copiesTask;
        }

        // The gallery status is fetched only when a shooting exists and delivery is available;
        // otherwise it is null and the card shows no gallery.
        _delivery = _shooting is null || Delivery is null
            ? null
            : await Delivery.GetStatusAsync(Id);

        // The copy places get their display names here.
        await LoadCopiesAsync(copies);

        // Short-circuits so the editing service is not asked on platforms that cannot launch
        // editors.
        _workingMoveEnabled = EditorLauncher.IsSupported && await EditingService.IsWorkingMoveEnabledAsync();

        var drive = await Drive.GetSettingsAsync();
        _driveConnected = drive.IsConnected;

        // Every load resets the include-all choice: true when nothing is picked, otherwise false.
        _includeAllAssets = PickedCount == 0;

        // Watchers come after the assets and counts, because their conditions read ClipCount and
        // the lock state.
        await ManageExportWatcherAsync(generation);
        await ManageRenderWatcherAsync(generation);

        // Keeps the lock alive while this session on this host holds it.
        if (_shooting is { EditingLockOwner: { } lockOwner, EditingLockHostId: { } lockHost }
            && lockOwner == Session.SessionId && lockHost == HostIdentity.Id)
        {
            // GetService yields null when the heartbeat is not registered, and the call is then
            // skipped.
            Services.GetService<Services.Editing.EditingLockHeartbeat>()?.Start();
        }

        // Cleared only after the whole load, so the first paint shows the loading indicator until
        // every part is ready.
        _loading = false;
    }

    /// <summary>The shooting's own client, otherwise the one of its project.</summary>
    private static string? EffectiveClientName(Shooting shooting) =>
        shooting.Client?.Name ?? shooting.Project?.Client?.Name;

    private async Task BeginEditAsync()
    {
        if (_shooting is null)
        {
            return;
        }

        // The option lists are loaded before the copy is made, so the form's selects have their
        // options when it first renders.
        await LoadOptionsAsync();
        // The form edits a copy; _shooting stays unchanged until a save and reload.
        _editing = Shootings.EditCopy(_shooting);
    }

    private async Task LoadOptionsAsync()
    {
        // Projects and clients are read one after the other and turned into select options.
        var projects = await ProjectRepository.GetAllAsync();
        _projectOptions = Shootings.ProjectOptions(projects, L);

        var clients = await ClientRepository.GetAllAsync();
        _clientOptions = Shootings.ClientOptions(clients, L);
    }

    /// <summary>
    /// Only drops the copy; nothing has been written.
    /// </summary>
    private void CancelEdit() => _editing = null;

    /// <summary>Saving needs a title.</summary>
    private bool CanSave => !string.IsNullOrWhiteSpace(_editing?.Title);

    /// <summary>The shooting carries an editing lock, held here or elsewhere.</summary>
    private bool IsEditingLocked => _shooting?.EditingLockOwner is not null;

    /// <summary>
    /// Decided by EditingLockDefaults from this session's id and this host's id.
    /// </summary>
    private bool IsLockHeldElsewhere => _shooting is not null
        && EditingLockDefaults.IsHeldElsewhere(_shooting, Session.SessionId, HostIdentity.Id);

    /// <summary>
    /// The short-circuit guarantees _shooting is not null when IsExpired is called. An expired lock
    /// still counts as held elsewhere, so the take-over button stays visible.
    /// </summary>
    private bool IsLockExpired => IsLockHeldElsewhere && EditingLockDefaults.IsExpired(_shooting, DateTime.UtcNow);

    /// <summary>Held elsewhere and not yet expired.</summary>
    private bool IsLockedByOther => IsLockHeldElsewhere && !IsLockExpired;

    /// <summary>
    /// Null when no lock owner name is stored; the lock badges then use an empty string.
    /// </summary>
    private string? LockOwnerName => _shooting?.EditingLockOwnerName;

    private void ApplyAssetFilter()
    {
        // With the filter on, the subset is copied into a new list; with it off, the same list
        // instance is used.
        _visibleAssets = _onlyWithoutEdited
            ? new List<Asset>(_assets.Where(asset => asset.EditedRelativePath is null))
            : _assets;

        // All counts come from _assets, not from the filtered view, so they do not change when the
        // filter is toggled.
        PickedCount = _assets.Count(asset => asset.EditorPick == EditorPick.Picked);
        ClipCount = _assets.Count(asset => asset is Video or Audio);
        // Counts photos, not names, and compares names case-insensitively. For example, IMG_1.jpg,
        // img_1.JPG and IMG_2.jpg give one group of 2 and one of 1, so the count is 2.
        AmbiguousNameCount = _assets
            .Where(asset => asset is not Video && asset is not Audio)
            .GroupBy(asset => asset.FileName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.Count())
            .Where(shared => shared > 1)
            .Sum();

        // Matches the predicate of the filter above, so the checkbox label gives the number of
        // rows the filter would show.
        WithoutEditedCount = _assets.Count(asset => asset.EditedRelativePath is null);
    }

    /// <summary>Assets without an edited version.</summary>
    private int WithoutEditedCount { get; set; }

    /// <summary>
    /// Bound to the grid's checkbox. Each set re-filters right away without reloading.
    /// </summary>
    private bool OnlyWithoutEdited
    {
        get => _onlyWithoutEdited;
        set
        {
            _onlyWithoutEdited = value;
            ApplyAssetFilter();
        }
    }

    /// <summary>The message for an empty asset grid; none while the filter is on.</summary>
    private string? GalleryEmptyText =>
        _onlyWithoutEdited ? null : L["Detail_NoAssets"].Value;

    protected override void OnInitialized()
    {
        // Both subscriptions are removed in Dispose.
        Notifier.Changed += OnCatalogChanged;
        Checks.Changed += OnCheckChanged;

        // The optional services are resolved once and stay null when not registered.
        LightroomEditing = Services.GetService<ILightroomEditingService>();
        // Delivery is only resolved when the portfolio is available; otherwise it stays null even
        // if the service exists.
        Delivery = Portfolio.IsAvailable ? Services.GetService<IShootingDeliveryService>() : null;
        MediaPublisher = Services.GetService<IMediaCachePublisher>();
        Work = Services.GetService<IHostWorkRepository>();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Each new Id starts over with Lightroom as the photo editor and the loading indicator
        // shown.
        _photoEditor = PhotoEditor.LightroomClassic;
        _loading = true;
        await LoadAsync();
    }

    /// <summary>
    /// Reloads are coalesced, so a burst of changes loads only once.
    /// </summary>
    private void OnCatalogChanged(CatalogArea area)
    {
        // Changes to other catalog areas leave this page untouched.
        if (area is CatalogArea.Shootings or CatalogArea.Assets)
        {
            ScheduleReload();
        }
    }

    /// <summary>
    /// Runs on the component's dispatcher, so _reload is only replaced there.
    /// </summary>
    private void ScheduleReload() => _ = InvokeAsync(() =>
    {
        if (_disposed)
        {
            return;
        }

        // Cancelling the previous wait is what collapses a burst of changes into a single reload.
        _reload?.Cancel();
        _reload?.Dispose();
        _reload = new CancellationTokenSource();
        // Fire-and-forget; a cancelled wait simply ends without loading.
        _ = ReloadLaterAsync(_reload.Token);
    });

    private async Task ReloadLaterAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The delay throws OperationCanceledException when a newer change cancels the token.
            await Task.Delay(ReloadDelay, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Never while an edit is open - the reload would throw the typed values away.
        if (_disposed || _editing is not null || _editorBusy)
        {
            return;
        }

        // LoadAsync is not called from a UI event here, so the page must ask for a repaint itself.
        await LoadAsync();
        StateHasChanged();
    }

    private async Task SaveAsync()
    {
        // Guards against an empty title, a missing form and a double click while a save is
        // running.
        if (_editing is null || !CanSave || _saving)
        {
            return;
        }

        _saving = true;

        try
        {
            // The busy flag is cleared in finally even if the save throws.
            await SaveCoreAsync(_editing);
        }
        finally
        {
            _saving = false;
        }
    }

    private async Task SaveCoreAsync(Shooting editing)
    {
        // TrySaveAsync runs the update and shows the conflict toast with these texts when the save
        // runs into a concurrency conflict; only a successful save returns true.
        if (await ConcurrencyFeedback.TrySaveAsync(
            () => Repository.UpdateAsync(editing),
            Toasts,
            L["Concurrency_ConflictMessage"],
            L["Concurrency_ConflictTitle"]))
        {
            // Folders are moved to match the possibly new name only after the data is stored, and
            // the helper reports the outcome as a toast.
            ShootingFolderFeedback.Report(Toasts, L, await Folders.MoveToCurrentNameAsync(Id));
        }

        // Runs after success and conflict alike; LoadAsync clears _editing, so the form closes
        // either way and shows the stored values.
        await LoadAsync();
    }

    public void Dispose()
    {
        // Set first, so callbacks already queued on the dispatcher see it and return.
        _disposed = true;
        Notifier.Changed -= OnCatalogChanged;
        Checks.Changed -= OnCheckChanged;
        // Cancels a waiting reload so it cannot run against a disposed page.
        _reload?.Cancel();
        _reload?.Dispose();
        _reload = null;
        // Stops both folder watchers, so no change callbacks arrive anymore.
        _exportWatcher?.Dispose();
        _renderWatcher?.Dispose();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page title falls back to the shootings label while no shooting is loaded.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent",
            Text(L["PageTitle_Format", _shooting?.Title ?? L["Nav_Shootings"].Value].Value));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "admin-page detail-page");

        builder.OpenElement(4, "a");
        builder.AddAttribute(5, "class", "detail-back");
        builder.AddAttribute(6, "href", "shootings");
        // RenderIcon takes sequence numbers 7 to 9, so the next frame starts at 10.
        RenderIcon(builder, 7, "arrow-left");
        builder.AddContent(10, L["Detail_BackToShootings"].Value);
        builder.CloseElement();

        // Loading wins over not-found, and not-found over the content, so only one of the three is
        // rendered.
        if (_loading)
        {
            builder.OpenComponent<LoadingIndicator>(11);
            builder.CloseComponent();
        }
        else if (_notFound)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "grid-empty");
            builder.AddContent(14, L["Shooting_NotFound"].Value);
            builder.CloseElement();
        }
        else if (_shooting is { } shooting)
        {
            // Each region gives its helper a sequence space of its own, so the helpers can number
            // from 0.
            builder.OpenRegion(15);
            RenderHeader(builder, shooting);
            builder.CloseRegion();

            if (_editing is { } editing)
            {
                builder.OpenRegion(16);
                RenderEditCard(builder, editing);
                builder.CloseRegion();
            }

            builder.OpenRegion(17);
            RenderMasterDataCard(builder, shooting);
            builder.CloseRegion();

            builder.OpenRegion(18);
            RenderLockCard(builder, shooting);
            builder.CloseRegion();

            // The Lightroom card is offered for every shooting kind except video.
            if (UsesLightroom && shooting.Kind != ShootingKind.Video)
            {
                builder.OpenComponent<ShootingLightroomCard>(19);
                builder.AddComponentParameter(20, "Shooting", shooting);
                builder.AddComponentParameter(21, "ShootingAssets", _assets);
                builder.AddComponentParameter(22, "PickedCount", PickedCount);
                builder.AddComponentParameter(23, "Editing", LightroomEditing);
                builder.AddComponentParameter(24, "LockedByOther", IsLockedByOther);
                // The child card calls back into LoadAsync after it has changed something.
                builder.AddComponentParameter(25, "Changed", EventCallback.Factory.Create(this, LoadAsync));
                builder.AddComponentParameter(26, "Busy", _editorBusy);
                // Two-way binding of the busy flag: the child sets it, and this page's guards and
                // buttons honour it.
                builder.AddComponentParameter(27, "BusyChanged", EventCallback.Factory.Create<bool>(this, value => _editorBusy = value));
                builder.CloseComponent();
            }

            // The delivery card appears only when delivery is available and at least one asset is
            // picked.
            if (Delivery is not null && PickedCount > 0)
            {
                builder.OpenRegion(28);
                RenderDeliveryCard(builder);
                builder.CloseRegion();
            }

            // Capture One is the photo path whenever Lightroom is not in use.
            if (EditorLauncher.IsSupported && !UsesLightroom)
            {
                builder.OpenRegion(29);
                RenderCaptureOneCard(builder);
                builder.CloseRegion();
            }

            // Resolve is shown whenever the shooting has video or audio assets, next to either
            // photo card.
            if (EditorLauncher.IsSupported && ClipCount > 0)
            {
                builder.OpenComponent<ShootingResolveCard>(30);
                builder.AddComponentParameter(31, "Shooting", shooting);
                builder.AddComponentParameter(32, "ClipCount", ClipCount);
                builder.AddComponentParameter(33, "LockedByOther", IsLockedByOther);
                // The card gets the lock step as a function, so it takes the lock through the same
                // path as this page and never forces a take-over.
                builder.AddComponentParameter(34, "AcquireLock", new Func<Task<bool>>(() => TryAcquireEditingLockAsync(takeOver: false)));
                builder.AddComponentParameter(35, "Changed", EventCallback.Factory.Create(this, LoadAsync));
                builder.AddComponentParameter(36, "Busy", _editorBusy);
                builder.AddComponentParameter(37, "BusyChanged", EventCallback.Factory.Create<bool>(this, value => _editorBusy = value));
                builder.CloseComponent();
            }

            builder.OpenRegion(38);
            RenderAssetsCard(builder);
            builder.CloseRegion();
        }

        builder.CloseElement();
    }

    /// <summary>Title and the actions next to it.</summary>
    private void RenderHeader(RenderTreeBuilder builder, Shooting shooting)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-header");

        builder.OpenElement(2, "h1");
        builder.AddContent(3, shooting.Title);
        builder.CloseElement();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "row-actions");

        // Collections belong to the portfolio, so the button appears only when the portfolio is
        // available.
        if (Portfolio.IsAvailable)
        {
            builder.OpenComponent<HelpTip>(6);
            builder.AddComponentParameter(7, "Text", L["Shooting_CreateCollectionHint"].Value);
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(tip =>
            {
                tip.OpenComponent<BbButton>(0);
                tip.AddComponentParameter(1, "Variant", ButtonVariant.Outline);
                tip.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateCollectionAsync));
                // Disabled without picks or while a collection is being created.
                tip.AddComponentParameter(3, "Disabled", PickedCount == 0 || _collectionBusy);
                tip.AddAttribute(4, "ChildContent", (RenderFragment)(button =>
                {
                    RenderIcon(button, 0, "images");
                    button.AddContent(3, L["Shooting_CreateCollection"].Value);
                }));
                tip.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<BbButton>(9);
        builder.AddComponentParameter(10, "Variant", ButtonVariant.Outline);
        // Opens the master-data form above the other cards.
        builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginEditAsync));
        builder.AddAttribute(12, "ChildContent", Text(L["Action_Edit"].Value));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The form for the master data.</summary>
    private void RenderEditCard(RenderTreeBuilder builder, Shooting editing)
    {
        builder.OpenComponent<BbCard>(0);
        builder.AddComponentParameter(1, "Class", "max-w-xl");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            // The card header uses sequences 0 and 1, so the content starts at 2.
            RenderCardHeader(card, 0, L["Action_Edit"].Value);

            card.OpenComponent<BbCardContent>(2);
            card.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(0, "div");
                content.AddAttribute(1, "class", "form-field");
                RenderLabel(content, 2, "shooting-title", L["Field_Title"].Value);
                content.OpenComponent<BbInput>(5);
                content.AddComponentParameter(6, "Id", "shooting-title");
                content.AddComponentParameter(7, "Value", editing.Title);
                // Writes go into the working copy only; nothing is stored until SaveAsync.
                content.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => editing.Title = value));
                // ValueExpression tells the form component which property it is bound to.
                content.AddComponentParameter(9, "ValueExpression", (Expression<Func<string>>)(() => editing.Title));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(10, "div");
                content.AddAttribute(11, "class", "form-field");
                // A null id leaves out the label's For parameter; RenderLabel still reserves three
                // sequence numbers, so the next frame starts at 15.
                RenderLabel(content, 12, null, L["Field_Project"].Value);
                content.OpenComponent<BbFormFieldSelect<Guid?>>(15);
                content.AddComponentParameter(16, "Options", _projectOptions);
                content.AddComponentParameter(17, "Placeholder", L["Option_NoProject"].Value);
                content.AddComponentParameter(18, "Value", editing.ProjectId);
                content.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => editing.ProjectId = value));
                content.AddComponentParameter(20, "ValueExpression", (Expression<Func<Guid?>>)(() => editing.ProjectId));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(21, "div");
                content.AddAttribute(22, "class", "form-field");
                RenderLabel(content, 23, null, L["Field_Client"].Value);
                content.OpenComponent<BbFormFieldSelect<Guid?>>(26);
                content.AddComponentParameter(27, "Options", _clientOptions);
                content.AddComponentParameter(28, "Placeholder", L["Option_NoClient"].Value);
                content.AddComponentParameter(29, "Value", editing.ClientId);
                content.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => editing.ClientId = value));
                content.AddComponentParameter(31, "ValueExpression", (Expression<Func<Guid?>>)(() => editing.ClientId));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(32, "div");
                content.AddAttribute(33, "class", "form-field");
                RenderLabel(content, 34, "shooting-location", L["Field_Location"].Value);
                content.OpenComponent<BbInput>(37);
                content.AddComponentParameter(38, "Id", "shooting-location");
                content.AddComponentParameter(39, "Value", editing.Location);
                content.AddComponentParameter(40, "ValueChanged", EventCallback.Factory.Create<string>(this, value => editing.Location = value));
                content.AddComponentParameter(41, "ValueExpression", (Expression<Func<string>>)(() => editing.Location));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(42, "div");
                content.AddAttribute(43, "class", "form-field");
                RenderLabel(content, 44, null, L["Field_ProductionDate"].Value);
                content.OpenComponent<BbFormFieldDatePicker>(47);
                content.AddComponentParameter(48, "Placeholder", L["Field_PickDate"].Value);
                content.AddComponentParameter(49, "Value", editing.ProductionDate);
                content.AddComponentParameter(50, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, value => editing.ProductionDate = value));
                content.AddComponentParameter(51, "ValueExpression", (Expression<Func<DateTime?>>)(() => editing.ProductionDate));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(52, "div");
                content.AddAttribute(53, "class", "form-field");
                RenderLabel(content, 54, "shooting-description", L["Field_Description"].Value);
                content.OpenComponent<BbTextarea>(57);
                content.AddComponentParameter(58, "Id", "shooting-description");
                content.AddComponentParameter(59, "Value", editing.Description);
                content.AddComponentParameter(60, "ValueChanged", EventCallback.Factory.Create<string>(this, value => editing.Description = value));
                content.AddComponentParameter(61, "ValueExpression", (Expression<Func<string>>)(() => editing.Description));
                content.CloseComponent();
                content.CloseElement();
            }));
            card.CloseComponent();

            card.OpenComponent<BbCardFooter>(4);
            card.AddComponentParameter(5, "Class", "flex items-center gap-2");
            card.AddAttribute(6, "ChildContent", (RenderFragment)(footer =>
            {
                footer.OpenComponent<BbButton>(0);
                footer.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                // Disabled while the title is blank or a save is running.
                footer.AddComponentParameter(2, "Disabled", !CanSave || _saving);
                footer.AddAttribute(3, "ChildContent", Text(L["Action_Save"].Value));
                footer.CloseComponent();

                footer.OpenComponent<BbButton>(4);
                footer.AddComponentParameter(5, "Variant", ButtonVariant.Outline);
                footer.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
                footer.AddAttribute(7, "ChildContent", Text(L["Action_Cancel"].Value));
                footer.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>Master data, copies, the file check and the media cache.</summary>
    private void RenderMasterDataCard(RenderTreeBuilder builder, Shooting shooting)
    {
        builder.OpenComponent<BbCard>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(card =>
        {
            RenderCardHeader(card, 0, L["Detail_MasterData"].Value);

            card.OpenComponent<BbCardContent>(2);
            card.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(0, "dl");
                content.AddAttribute(1, "class", "detail-grid");

                // RenderDetailRow takes four sequence numbers per row, so the rows step by four.
                RenderDetailRow(content, 2, L["Field_Client"].Value, EffectiveClientName(shooting) ?? "—");
                RenderDetailRow(content, 6, L["Field_Project"].Value, shooting.Project?.Title ?? "—");
                RenderDetailRow(content, 10, L["Field_Location"].Value,
                    string.IsNullOrWhiteSpace(shooting.Location) ? "—" : shooting.Location);
                // "d" is the short date pattern of the current culture.
                RenderDetailRow(content, 14, L["Field_ProductionDate"].Value, shooting.ProductionDate?.ToString("d") ?? "—");
                RenderDetailRow(content, 18, L["Field_Description"].Value,
                    string.IsNullOrWhiteSpace(shooting.Description) ? "—" : shooting.Description);
                // Timestamps are turned into local time before they are formatted.
                RenderDetailRow(content, 22, L["Field_Created"].Value, shooting.Created.ToLocalTime().ToString("g"));
                RenderDetailRow(content, 26, L["Field_Modified"].Value, shooting.LastModified.ToLocalTime().ToString("g"));

                // The copy rows child gets all the copy state and reloads the page through
                // Changed.
                content.OpenComponent<ShootingCopyRows>(30);
                content.AddComponentParameter(31, "Shooting", shooting);
                content.AddComponentParameter(32, "ShootingAssets", _assets);
                content.AddComponentParameter(33, "BackupState", _backupState);
                content.AddComponentParameter(34, "Presence", _presence);
                content.AddComponentParameter(35, "Copies", _copies);
                content.AddComponentParameter(36, "PlaceNames", _copyPlaceNames);
                content.AddComponentParameter(37, "ConnectedDrives", _connectedDrives);
                content.AddComponentParameter(38, "DriveConnected", _driveConnected);
                content.AddComponentParameter(39, "Changed", EventCallback.Factory.Create(this, LoadAsync));
                content.AddComponentParameter(40, "Busy", _editorBusy);
                content.AddComponentParameter(41, "BusyChanged", EventCallback.Factory.Create<bool>(this, value => _editorBusy = value));
                content.CloseComponent();

                content.OpenElement(42, "dt");
                content.AddContent(43, L["Shooting_Check"].Value);
                content.CloseElement();

                content.OpenElement(44, "dd");
                content.AddAttribute(45, "class", "backup-status");

                // While this shooting's check runs, its progress and a cancel button replace the
                // start button.
                if (CheckRunning)
                {
                    content.OpenElement(46, "span");
                    content.AddAttribute(47, "class", "form-hint");
                    content.AddContent(48, CheckCaption);
                    content.CloseElement();

                    content.OpenComponent<BbButton>(49);
                    content.AddComponentParameter(50, "Variant", ButtonVariant.Ghost);
                    // Cancel acts on the runner directly; the change event then repaints the page.
                    content.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Checks.Cancel()));
                    content.AddAttribute(52, "ChildContent", Text(L["Action_Cancel"].Value));
                    content.CloseComponent();
                }
                else
                {
                    content.OpenComponent<HelpTip>(53);
                    content.AddComponentParameter(54, "Text", L["Shooting_CheckHint"].Value);
                    content.AddAttribute(55, "ChildContent", (RenderFragment)(tip =>
                    {
                        tip.OpenComponent<BbButton>(0);
                        tip.AddComponentParameter(1, "Id", "shooting-check");
                        tip.AddComponentParameter(2, "Variant", ButtonVariant.Ghost);
                        tip.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartCheck));
                        tip.AddAttribute(4, "ChildContent", Text(L["Shooting_Check"].Value));
                        tip.CloseComponent();
                    }));
                    content.CloseComponent();
                }

                // The outcome line is added in both states whenever a last result for this
                // shooting exists.
                if (CheckOutcome is { } outcome)
                {
                    content.OpenElement(56, "span");
                    // A non-clean result is styled as an error.
                    content.AddAttribute(57, "class", CheckFailed ? "form-error" : "form-hint");
                    content.AddContent(58, outcome);
                    content.CloseElement();
                }

                content.CloseElement();

                if (MediaPublisher is not null)
                {
                    content.OpenElement(59, "dt");
                    content.AddContent(60, L["MediaPublish_Label"].Value);
                    content.CloseElement();

                    content.OpenElement(61, "dd");

                    content.OpenComponent<HelpTip>(62);
                    content.AddComponentParameter(63, "Text", L["MediaPublish_ActionHint"].Value);
                    content.AddAttribute(64, "ChildContent", (RenderFragment)(tip =>
                    {
                        tip.OpenComponent<BbButton>(0);
                        tip.AddComponentParameter(1, "Variant", ButtonVariant.Ghost);
                        tip.AddComponentParameter(2, "Disabled", _publishing);
                        tip.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PublishMediaAsync));
                        // While publishing, the button shows done out of total once a total is
                        // known; before the first report it keeps its idle label.
                        tip.AddAttribute(4, "ChildContent", (RenderFragment)(button =>
                            button.AddContent(0, _publishing && _publishProgress is { Total: > 0 } progress
                                ? L["MediaPublish_Running", progress.Done, progress.Total].Value
                                : L["MediaPublish_Action"].Value)));
                        tip.CloseComponent();
                    }));
                    content.CloseComponent();

                    // The summary of the last run stays here until the next run clears it.
                    if (_publishResult is { } result)
                    {
                        content.OpenElement(65, "span");
                        content.AddAttribute(66, "class", "form-hint");
                        content.AddContent(67, L["MediaPublish_Done", result.Published, result.Skipped, result.Unsupported, result.Failed].Value);
                        content.CloseElement();
                    }

                    content.CloseElement();
                }

                content.CloseElement();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>Who holds the editing lock, with take-over and end actions.</summary>
    private void RenderLockCard(RenderTreeBuilder builder, Shooting shooting)
    {
        builder.OpenComponent<BbCard>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(card =>
        {
            RenderCardHeader(card, 0, L["Editing_CardTitle"].Value);

            card.OpenComponent<BbCardContent>(2);
            card.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(0, "div");
                content.AddAttribute(1, "class", "editing-actions");

                // Three badge texts: expired with the last sign of life, held by another session,
                // or held by you.
                if (IsEditingLocked)
                {
                    var badge = IsLockExpired
                        ? L["Editing_LockExpired", LockOwnerName ?? string.Empty, LightroomOpenFlow.Moment(EditingLockDefaults.LastSignOfLife(shooting))].Value
                        : IsLockedByOther
                            ? L["Editing_LockedBy", LockOwnerName ?? string.Empty].Value
                            : L["Editing_LockedByYou"].Value;

                    content.OpenComponent<BbBadge>(2);
                    content.AddComponentParameter(3, "Variant", BadgeVariant.Outline);
                    content.AddAttribute(4, "ChildContent", Text(badge));
                    content.CloseComponent();
                }

                // A lock held elsewhere, expired or not, offers take-over; a lock held here offers
                // the end button instead.
                if (IsLockHeldElsewhere)
                {
                    content.OpenComponent<HelpTip>(5);
                    content.AddComponentParameter(6, "Text", L["Editing_TakeOverHint"].Value);
                    content.AddAttribute(7, "ChildContent", (RenderFragment)(tip =>
                    {
                        tip.OpenComponent<BbButton>(0);
                        tip.AddComponentParameter(1, "Variant", ButtonVariant.Outline);
                        tip.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TakeOverEditingAsync));
                        tip.AddComponentParameter(3, "Disabled", _editorBusy);
                        tip.AddAttribute(4, "ChildContent", Text(L["Editing_TakeOver"].Value));
                        tip.CloseComponent();
                    }));
                    content.CloseComponent();
                }
                else if (IsEditingLocked)
                {
                    content.OpenComponent<BbButton>(8);
                    content.AddComponentParameter(9, "Variant", ButtonVariant.Outline);
                    content.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, EndEditingAsync));
                    content.AddComponentParameter(11, "Disabled", _editorBusy);
                    content.AddAttribute(12, "ChildContent", Text(L["Editing_End"].Value));
                    content.CloseComponent();
                }

                content.CloseElement();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>The client gallery: link, access code, picks and mail state.</summary>
    private void RenderDeliveryCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbCard>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(card =>
        {
            RenderCardHeader(card, 0, L["Delivery_Title"].Value);

            card.OpenComponent<BbCardContent>(2);
            card.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
            {
                // Without a gallery, only the hint paragraph is rendered, and the footer below
                // offers creation.
                if (_delivery is not { } delivery)
                {
                    RenderParagraph(content, 0, "asset-sub", L["Delivery_NoGallery"].Value);
                    return;
                }

                content.OpenElement(3, "dl");
                content.AddAttribute(4, "class", "detail-grid");

                content.OpenElement(5, "dt");
                content.AddContent(6, L["Delivery_LinkLabel"].Value);
                content.CloseElement();

                content.OpenElement(7, "dd");

                // Shows a clickable link when the status has a URL, otherwise only the slug.
                if (delivery.Url is { } url)
                {
                    content.OpenElement(8, "a");
                    content.AddAttribute(9, "href", url);
                    content.AddAttribute(10, "target", "_blank");
                    content.AddAttribute(11, "rel", "noopener");
                    // The overload without a value adds the attribute as a valueless boolean
                    // attribute.
                    content.AddAttribute(12, "data-delivery-link");
                    content.AddContent(13, url);
                    content.CloseElement();
                }
                else
                {
                    content.OpenElement(14, "span");
                    content.AddContent(15, delivery.Slug);
                    content.CloseElement();
                }

                content.CloseElement();

                // AccessCodes.Format shapes the code for display; a missing code shows a dash.
                RenderDetailRow(content, 16, L["Delivery_CodeLabel"].Value,
                    delivery.AccessCode is { } code ? AccessCodes.Format(code) : "—");

                content.CloseElement();

                RenderParagraph(content, 20, "asset-sub", L["Delivery_GalleryReadyFormat", delivery.Items].Value);
                RenderParagraph(content, 23, "asset-sub", L["Delivery_ClientPicksFormat", delivery.ClientPicks].Value);

                if (delivery.ClientSubmittedAt is { } submittedAt)
                {
                    RenderParagraph(content, 26, "asset-sub",
                        L["Delivery_SubmittedAtFormat", submittedAt.ToLocalTime().ToString("g")].Value);
                }

                // Shows either when the client mail was sent or that it has not been sent.
                RenderParagraph(content, 29, "asset-sub", delivery.DeliveredAt is { } deliveredAt
                    ? L["Delivery_MailSentAtFormat", deliveredAt.ToLocalTime().ToString("g")].Value
                    : L["Delivery_MailNotSent"].Value);
            }));
            card.CloseComponent();

            card.OpenComponent<BbCardFooter>(4);
            card.AddAttribute(5, "ChildContent", (RenderFragment)(footer =>
            {
                footer.OpenComponent<HelpTip>(0);
                footer.AddComponentParameter(1, "Text", L["Delivery_GalleryHint"].Value);
                footer.AddAttribute(2, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<BbButton>(0);
                    tip.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeliverAsync));
                    tip.AddComponentParameter(2, "Disabled", _deliveryBusy);
                    tip.AddAttribute(3, "ChildContent", (RenderFragment)(button =>
                    {
                        RenderIcon(button, 0, "images");
                        // The label switches between create and update depending on whether a
                        // gallery exists.
                        button.AddContent(3, _delivery is null
                            ? L["Delivery_CreateGallery"].Value
                            : L["Delivery_UpdateGallery"].Value);
                    }));
                    tip.CloseComponent();
                }));
                footer.CloseComponent();

                // The mail button is offered only once a gallery exists.
                if (_delivery is not null)
                {
                    footer.OpenComponent<HelpTip>(3);
                    footer.AddComponentParameter(4, "Text", L["Delivery_SendClientMailHint"].Value);
                    footer.AddAttribute(5, "ChildContent", (RenderFragment)(tip =>
                    {
                        tip.OpenComponent<BbButton>(0);
                        tip.AddComponentParameter(1, "Variant", ButtonVariant.Outline);
                        tip.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SendClientMailAsync));
                        tip.AddComponentParameter(3, "Disabled", _deliveryBusy);
                        tip.AddAttribute(4, "ChildContent", (RenderFragment)(button =>
                        {
                            RenderIcon(button, 0, "mail");
                            button.AddContent(3, L["Delivery_SendClientMail"].Value);
                        }));
                        tip.CloseComponent();
                    }));
                    footer.CloseComponent();
                }
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>Hand-off of the photos to Capture One.</summary>
    private void RenderCaptureOneCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbCard>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(card =>
        {
            RenderCardHeader(card, 0, L["Editing_CardTitle"].Value);

            card.OpenComponent<BbCardContent>(2);
            card.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
            {
                // Shows picked assets against all loaded assets.
                RenderParagraph(content, 0, "asset-sub", L["Editing_KeeperCountFormat", PickedCount, _assets.Count].Value);

                // The hint appears only when at least one photo shares its name with another.
                if (AmbiguousNameCount > 0)
                {
                    content.OpenElement(3, "p");
                    content.AddAttribute(4, "class", "form-hint");
                    content.AddContent(5, L["Editing_AmbiguousNamesFormat", AmbiguousNameCount].Value);
                    content.OpenComponent<HelpTip>(6);
                    content.AddComponentParameter(7, "Text", L["Editing_AmbiguousNamesHint"].Value);
                    content.CloseComponent();
                    content.CloseElement();
                }

                // Without working moves, a hint replaces the include-all checkbox.
                if (_workingMoveEnabled)
                {
                    content.OpenElement(8, "div");
                    content.AddAttribute(9, "class", "form-field form-field-inline");
                    content.OpenComponent<BbCheckbox>(10);
                    content.AddComponentParameter(11, "Id", "editing-include-all");
                    // Disabled with no picks, since all assets are included anyway, and while an
                    // editor operation runs.
                    content.AddComponentParameter(12, "Disabled", PickedCount == 0 || _editorBusy);
                    content.AddComponentParameter(13, "Checked", _includeAllAssets);
                    content.AddComponentParameter(14, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => _includeAllAssets = value));
                    content.AddComponentParameter(15, "CheckedExpression", (Expression<Func<bool>>)(() => _includeAllAssets));
                    content.CloseComponent();
                    RenderLabel(content, 16, "editing-include-all", L["Editing_IncludeAllAssets"].Value);
                    content.CloseElement();
                }
                else
                {
                    RenderParagraph(content, 19, "form-hint", L["Editing_NoWorkingRootHint"].Value);
                }

                // Move progress shows only during an editor operation and after a total has been
                // reported.
                if (_editorBusy && _moveProgress is { TotalFiles: > 0 } progress)
                {
                    RenderParagraph(content, 22, "asset-sub",
                        L["Editing_MovingFormat", progress.ProcessedFiles, progress.TotalFiles].Value);
                }
            }));
            card.CloseComponent();

            card.OpenComponent<BbCardFooter>(4);
            card.AddAttribute(5, "ChildContent", (RenderFragment)(footer =>
            {
                footer.OpenComponent<HelpTip>(0);
                footer.AddComponentParameter(1, "Text", L["Editing_OpenInCaptureOneHint"].Value);
                footer.AddAttribute(2, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<BbButton>(0);
                    tip.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenInCaptureOneAsync));
                    // Opening is blocked with no assets, during another editor operation, or while
                    // another session holds a live lock.
                    tip.AddComponentParameter(2, "Disabled", _assets.Count == 0 || _editorBusy || IsLockedByOther);
                    tip.AddAttribute(3, "ChildContent", (RenderFragment)(button =>
                    {
                        RenderIcon(button, 0, "external-link");
                        button.AddContent(3, L["Editing_OpenInCaptureOne"].Value);
                    }));
                    tip.CloseComponent();
                }));
                footer.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>The asset grid with its filter.</summary>
    private void RenderAssetsCard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbCard>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<BbCardHeader>(0);
            card.AddComponentParameter(1, "Class", "detail-card-header");
            card.AddAttribute(2, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<BbCardTitle>(0);
                header.AddAttribute(1, "ChildContent", Text(L["Nav_Assets"].Value));
                header.CloseComponent();

                header.OpenComponent<BbBadge>(2);
                header.AddComponentParameter(3, "Variant", BadgeVariant.Secondary);
                // The badge counts all loaded assets, not only the filtered ones.
                header.AddAttribute(4, "ChildContent", Text(L["Assets_CountFormat", _assets.Count].Value));
                header.CloseComponent();
            }));
            card.CloseComponent();

            card.OpenComponent<BbCardContent>(3);
            card.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
            {
                // The filter checkbox is hidden when the shooting has no assets.
                if (_assets.Count > 0)
                {
                    content.OpenElement(0, "label");
                    content.AddAttribute(1, "class", "facet-option");
                    content.OpenComponent<BbCheckbox>(2);
                    content.AddComponentParameter(3, "Checked", OnlyWithoutEdited);
                    // Goes through the OnlyWithoutEdited property, so the list is re-filtered on
                    // each toggle.
                    content.AddComponentParameter(4, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => OnlyWithoutEdited = value));
                    content.AddComponentParameter(5, "CheckedExpression", (Expression<Func<bool>>)(() => OnlyWithoutEdited));
                    content.CloseComponent();
                    content.OpenElement(6, "span");
                    content.AddContent(7, L["Assets_OnlyWithoutEditedFormat", WithoutEditedCount].Value);
                    content.CloseElement();
                    content.CloseElement();
                }

                content.OpenComponent<AssetGallery>(8);
                // The gallery gets the filtered list and the origin map for its markers.
                content.AddComponentParameter(9, "Items", _visibleAssets);
                content.AddComponentParameter(10, "ShowShootingInfo", false);
                content.AddComponentParameter(11, "FiltersActive", _onlyWithoutEdited);
                content.AddComponentParameter(12, "Origins", _assetOrigins);
                // When the filter is on, no empty text is passed to the gallery.
                content.AddComponentParameter(13, "EmptyText", GalleryEmptyText);
                content.CloseComponent();
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps a string in a RenderFragment for ChildContent parameters.
    /// </summary>
    private static RenderFragment Text(string text) => builder => builder.AddContent(0, text);

    /// <summary>
    /// Uses sequence, sequence + 1 and sequence + 2; callers leave room for three numbers.
    /// </summary>
    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name)
    {
        builder.OpenComponent<LucideIcon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", 14);
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequence and sequence + 1.
    /// </summary>
    private static void RenderCardHeader(RenderTreeBuilder builder, int sequence, string title)
    {
        builder.OpenComponent<BbCardHeader>(sequence);
        builder.AddAttribute(sequence + 1, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<BbCardTitle>(0);
            header.AddAttribute(1, "ChildContent", Text(title));
            header.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Always reserves three numbers, even when For is left out, so following sequences stay
    /// stable.
    /// </summary>
    private static void RenderLabel(RenderTreeBuilder builder, int sequence, string? forId, string text)
    {
        builder.OpenComponent<BbLabel>(sequence);

        if (forId is not null)
        {
            builder.AddComponentParameter(sequence + 1, "For", forId);
        }

        builder.AddAttribute(sequence + 2, "ChildContent", Text(text));
        builder.CloseComponent();
    }

    /// <summary>
    /// Writes a dt and dd pair and uses four sequence numbers.
    /// </summary>
    private static void RenderDetailRow(RenderTreeBuilder builder, int sequence, string term, string value)
    {
        builder.OpenElement(sequence, "dt");
        builder.AddContent(sequence + 1, term);
        builder.CloseElement();
        builder.OpenElement(sequence + 2, "dd");
        builder.AddContent(sequence + 3, value);
        builder.CloseElement();
    }

    /// <summary>
    /// Uses three sequence numbers: the element, its class and its text.
    /// </summary>
    private static void RenderParagraph(RenderTreeBuilder builder, int sequence, string cssClass, string text)
    {
        builder.OpenElement(sequence, "p");
        builder.AddAttribute(sequence + 1, "class", cssClass);
        builder.AddContent(sequence + 2, text);
        builder.CloseElement();
    }
}

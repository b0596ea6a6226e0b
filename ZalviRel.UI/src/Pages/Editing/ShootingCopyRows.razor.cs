/*
 * Renders a shooting's file state as dt/dd pairs (backup state, copy places, an optional Google
 * Drive row, and where the local files stand) and runs the actions each row offers.
 * OnParametersSet works out the copyable-file count and closes the archive picker when the
 * connected-drive set changes. BuildRenderTree then reads the parameters and the private state
 * fields. Each action (disk archive, queued backup, Drive backup, release, restore) sets its own
 * busy, message and progress fields and throttles its progress renders to one per 100 ms. Disk
 * archive, release and restore raise Changed when they end so the parent can reload, and the disk
 * archive also raises BusyChanged around its run.
 */
using System.IO;
using System.Linq.Expressions;
using BlazorBlueprint.Components;
using BlazorBlueprint.Primitives;
using ZalviRel.Core.Archive;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Editing;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Core.Storage;
using ZalviRel.Core.Storage.GoogleDrive;
using ZalviRel.Core.Storage.Transfer;
using ZalviRel.Interfaces.Work;
using ZalviRel.Interfaces.Archive;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Storage;
using ZalviRel.Interfaces.Storage.Backup;
using ZalviRel.Interfaces.Storage.GoogleDrive;
using ZalviRel.UI.Components;
using ZalviRel.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages.Editing;

/// <summary>
/// The shooting's file state as one definition list: the backup state and its remedies,
/// the optional Drive, and where the files physically stand.
/// </summary>
public class ShootingCopyRows : ComponentBase
{
    /// <summary>
    /// The localizer supplies all user-facing text and the dialog service the release confirmation.
    /// Activity receives start, progress and finish reports for the archive and restore jobs.
    /// </summary>
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private DialogService Dialogs { get; set; } = null!;
    [Inject] private IBackgroundActivity Activity { get; set; } = null!;

    /// <summary>
    /// Tick count of the last render caused by archive-move progress. Each update is compared
    /// against Environment.TickCount64 to keep those renders at least 100 ms apart.
    /// </summary>
    private long _lastMoveRender;

    /// <summary>The shown shooting. Required.</summary>
    [Parameter, EditorRequired] public Shooting Shooting { get; set; } = null!;

    /// <summary>This shooting's files — their states decide the copy counts and the stranded line.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<Asset> ShootingAssets { get; set; } = [];

    /// <summary>The hosts holding this shooting's local files.</summary>
    [Parameter] public IReadOnlyList<ShootingPresence> Presence { get; set; } = [];

    /// <summary>Where the shooting's files physically stand, on disk or in the cloud.</summary>
    [Parameter] public IReadOnlyList<ShootingCopyPlace> Copies { get; set; } = [];

    /// <summary>Display names of the places on the ledger — drives by label, the cloud by its service name (the Local row is implicit).</summary>
    [Parameter] public IReadOnlyDictionary<Guid, string> PlaceNames { get; set; } = new Dictionary<Guid, string>();

    /// <summary>
    /// Services behind the row actions: remote storage settings and the queue for the main backup,
    /// the Drive backup, local release and restore, and the archive scanner, service and target
    /// registry for the disk copy.
    /// </summary>
    [Inject] private IRemoteStorage RemoteStorage { get; set; } = null!;
    [Inject] private IBackupQueue BackupQueue { get; set; } = null!;
    [Inject] private IGoogleDriveBackupService DriveBackup { get; set; } = null!;
    [Inject] private ILocalCopyService LocalCopies { get; set; } = null!;
    [Inject] private IArchiveDriveScanner DriveScanner { get; set; } = null!;
    [Inject] private IArchiveService ArchiveService { get; set; } = null!;
    [Inject] private IArchiveTargetRepository ArchiveTargets { get; set; } = null!;

    /// <summary>The shooting's backup state.</summary>
    [Parameter] public ShootingBackupState BackupState { get; set; }

    /// <summary>
    /// Recomputed on every parameter set. Each copy place's Current count is compared against it
    /// when that place's line is drawn.
    /// </summary>
    private int _copyableCount;
    /// <summary>
    /// True while BackUpToAsync runs. It hides the back-up-to-disk button and allows the
    /// moving-files line to show.
    /// </summary>
    private bool _archiveBusy;
    /// <summary>
    /// Set to true only when two or more archive drives are connected. It is cleared by cancel, by
    /// the start of an archive run, or by a new connected-drive set.
    /// </summary>
    private bool _archivePickerOpen;
    /// <summary>
    /// Rebuilt on each opening of the picker, with one option per connected drive.
    /// </summary>
    private IReadOnlyList<SelectOption<Guid?>> _archiveTargetOptions = [];
    /// <summary>
    /// Null until the user picks a drive, which keeps the confirm button disabled.
    /// </summary>
    private Guid? _archiveTargetChoice;
    /// <summary>
    /// The ConnectedDrives instance last seen. It starts null, so the first parameter set always
    /// records it.
    /// </summary>
    private IReadOnlySet<Guid> _drivesShown = null!;

    /// <summary>The connected archive drives — they decide which archive copies are in reach.</summary>
    [Parameter, EditorRequired] public IReadOnlySet<Guid> ConnectedDrives { get; set; } = new HashSet<Guid>();

    /// <summary>
    /// Runs each time the parent supplies parameters, before rendering, so _copyableCount is
    /// current for every copy-place line.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Discarded files are left out, so the count holds only files that can still have a copy
        // anywhere. Example: 40 assets with 3 discarded gives 27 + 10 = 37. Each copy place is
        // measured against this number when the row is drawn.
        _copyableCount = ShootingAssets.Count(asset => asset.Retention != AssetRetention.Discarded);

        // A different set of connected drives means a different shooting shown (the
        // shell re-resolves them per shown shooting): a picker open from before must
        // not follow across shootings.
        if (!ReferenceEquals(ConnectedDrives, _drivesShown))
        {
            // The comparison is by reference: a new set holding the same drives still closes the
            // picker, while a reused instance leaves it open.
            _drivesShown = ConnectedDrives;
            _archivePickerOpen = false;
        }
    }

    /// <summary>
    /// Starts a copy to an archive drive. An unsupported host or no connected drive ends in an
    /// error toast. Exactly one drive is backed up at once without asking, and two or more open the
    /// picker, where the run waits for ConfirmArchiveTargetAsync.
    /// </summary>
    private async Task BeginDiskBackupAsync()
    {
        if (!DriveScanner.IsSupported)
        {
            Toasts.Error(L["Archive_HostUnsupported"], L["Copies_Title"]);
            return;
        }

        var connected = await DriveScanner.GetConnectedTargetsAsync();
        if (connected.Count == 0)
        {
            Toasts.Error(L["Archive_NoTargetConnected"], L["Copies_Title"]);
            return;
        }

        if (connected.Count == 1)
        {
            // A single drive goes straight to BackUpToAsync, so the user is never asked to choose
            // from one entry.
            await BackUpToAsync(connected[0].TargetId);
            return;
        }

        // Two or more connected: the user picks which one. Names resolved from the
        // registry; a drive that somehow is not registered shows its volume label.
        var names = (await ArchiveTargets.GetAllAsync()).ToDictionary(target => target.Id, target => target.Name);
        // Each option's value is the drive's TargetId. Its text is the registered name when that
        // id is in the registry, otherwise the drive's volume label.
        _archiveTargetOptions = connected
            .Select(drive => new SelectOption<Guid?>(drive.TargetId, names.GetValueOrDefault(drive.TargetId, drive.VolumeLabel)))
            .ToList();
        // Cleared so a choice from an earlier opening never carries over, and the confirm button
        // starts disabled.
        _archiveTargetChoice = null;
        _archivePickerOpen = true;
    }

    private async Task ConfirmArchiveTargetAsync()
    {
        // With no drive picked nothing happens. The confirm button is also disabled in that case.
        if (_archiveTargetChoice is not { } targetId) return;

        await BackUpToAsync(targetId);
    }

    /// <summary>
    /// Only hides the picker; the options and the choice stay until the next opening overwrites
    /// them.
    /// </summary>
    private void CancelArchivePicker() => _archivePickerOpen = false;

    /// <summary>
    /// Runs the archive copy of the current shooting to one drive. Shooting is read once, so the id
    /// and title used stay the same even if the parameter changes during the awaits. Busy is raised
    /// locally and through BusyChanged, and the finally block lowers both on every path.
    /// </summary>
    private async Task BackUpToAsync(Guid targetId)
    {
        var shooting = Shooting;
        // Closes the picker whichever way the run was started, by the single-drive path or by
        // confirmation.
        _archivePickerOpen = false;
        _archiveBusy = true;
        await BusyChanged.InvokeAsync(true);
        var job = Activity.Start(BackgroundJobKind.Archive, shooting.Title);

        // The job's error code starts as incomplete and is cleared only on success. A failed
        // result, a caught IO or access error, or any other exception therefore all finish the job
        // as incomplete.
        var error = "archive.incomplete";
        try
        {
            var result = await ArchiveService.BackUpShootingAsync(shooting.Id, targetId, CreateMoveProgress(job));
            if (result.Succeeded)
            {
                error = null;
                Toasts.Success(L["Copies_BackedUpToDisk"], L["Copies_Title"]);
            }
            else
            {
                // When failures are listed, the toast gives their count. A failed result with none
                // listed is reported as an interruption. The return skips Changed but still runs
                // finally.
                Toasts.Error(result.Failures.Count > 0
                        ? L["Archive_FailedFormat", result.Failures.Count]
                        : L["Archive_Interrupted"],
                    L["Copies_Title"]);
                return;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Toasts.Error(L["Archive_Interrupted"], L["Copies_Title"]);
            return;
        }
        finally
        {
            _archiveBusy = false;
            // Cleared so a stale moving-files line cannot show on a later run.
            _moveProgress = null;
            Activity.Finish(job, error);
            await BusyChanged.InvokeAsync(false);
        }

        // Reached only after a successful copy, so the parent reloads only then.
        await Changed.InvokeAsync();
    }

    /// <summary>
    /// Latest archive-move progress. The progress callback writes it and BuildRenderTree reads it
    /// while _archiveBusy is true.
    /// </summary>
    private WorkingMoveProgress? _moveProgress;

    /// <summary>
    /// Builds the progress sink for one archive job. Every update is stored and reported to
    /// Activity, whether or not it leads to a render.
    /// </summary>
    private Progress<WorkingMoveProgress> CreateMoveProgress(Guid job)
        => new(progress =>
        {
            _moveProgress = progress;
            Activity.Report(job, progress.ProcessedFiles, progress.TotalFiles, progress.CurrentFileName, null);

            // Throttled like the Drive backup's progress — the render itself is what costs.
            var complete = progress.TotalFiles > 0 && progress.ProcessedFiles >= progress.TotalFiles;
            var now = Environment.TickCount64;
            // Example: with 50 files and the last render at tick 1000, an update at 1060 with 12
            // done is skipped, but the update with 50 of 50 renders even at 1060.
            if (!complete && now - _lastMoveRender < 100) return;

            _lastMoveRender = now;
            // The render is requested through InvokeAsync without awaiting, so the transfer's
            // progress callback does not wait for it.
            _ = InvokeAsync(StateHasChanged);
        });

    /// <summary>
    /// Queues a remote backup of the shooting. The only check made here is that remote storage is
    /// configured, and the toast confirms the queueing, not the backup itself.
    /// </summary>
    private async Task BackupNowAsync()
    {
        // Queued whatever the state says: the queue re-reads the shooting at start.
        var settings = await RemoteStorage.GetSettingsAsync();
        if (!settings.IsConfigured)
        {
            Toasts.Error(L["Backup_NoTarget"], L["Backup_CardTitle"]);
            return;
        }

        BackupQueue.Enqueue(Shooting.Id);
        Toasts.Success(L["Backup_Queued"], L["Backup_CardTitle"]);
    }

    /// <summary>
    /// Drive backup state: running flag, outcome flag and message, latest progress, and the token
    /// source that CancelDriveBackup signals. All of it is reset at the start of each run.
    /// </summary>
    private bool _driveRunning;
    private bool _driveFailed;
    private string? _driveMessage;
    private ShootingTransferProgress? _driveProgress;
    private CancellationTokenSource? _driveCancellation;

    /// <summary>Whether Google Drive is connected — a second backup, separate from the first.</summary>
    [Parameter, EditorRequired] public bool DriveConnected { get; set; }

    /// <summary>Set while a foreground operation of the whole shell holds this shooting.</summary>
    [Parameter] public bool Busy { get; set; }

    /// <summary>Raised when the local operation holds or releases.</summary>
    [Parameter] public EventCallback<bool> BusyChanged { get; set; }

    /// <summary>Raised after the copy changes the shooting's state.</summary>
    [Parameter] public EventCallback Changed { get; set; }

    /// <summary>
    /// Runs one Google Drive backup of the given scope and shows the outcome in the Drive row
    /// through _driveMessage. It raises neither Changed nor BusyChanged. The row is redrawn after
    /// the handler completes, because the button's EventCallback re-renders the component then.
    /// </summary>
    private async Task BackupToDriveAsync(GoogleDriveBackupScope scope)
    {
        _driveRunning = true;
        _driveMessage = null;
        _driveFailed = false;
        _driveProgress = null;
        _driveCancellation = new CancellationTokenSource();
        try
        {
            var result = await DriveBackup.BackupShootingAsync(
                Shooting.Id, scope, new Progress<ShootingTransferProgress>(OnDriveProgress), _driveCancellation.Token);
            _driveFailed = !result.Succeeded;
            // Cancellation is checked before failures, so a cancelled run with failed files
            // reports the cancellation. Otherwise the success text gives the uploaded and skipped
            // counts, for example 12 and 30.
            _driveMessage = result switch
            {
                { Cancelled: true } => L["Drive_BackupCancelled"],
                { Failed: { Count: > 0 } failed } => L["Drive_BackupFailedFormat", failed.Count],
                _ => L["Drive_BackupSucceededFormat", result.Uploaded, result.Skipped]
            };
        }
        catch (OperationCanceledException)
        {
            // A thrown cancellation leaves _driveFailed false, so the message is drawn as a hint
            // rather than an error.
            _driveMessage = L["Drive_BackupCancelled"];
        }
        catch (Exception ex)
        {
            _driveFailed = true;
            // Any other exception's own message is shown, in error style.
            _driveMessage = ex.Message;
        }
        finally
        {
            _driveRunning = false;
            _driveProgress = null;
            // Disposed and cleared so that CancelDriveBackup does nothing once the run has ended.
            _driveCancellation?.Dispose();
            _driveCancellation = null;
        }
    }

    /// <summary>
    /// Only signals the token. The run's result handling or its catch produces the cancelled
    /// message.
    /// </summary>
    private void CancelDriveBackup() => _driveCancellation?.Cancel();

    /// <summary>
    /// When a transfer's progress last rendered: renders are throttled to one per
    /// 100 ms, the Drive backup's final phase still renders immediately.
    /// </summary>
    private long _lastDriveRender;

    /// <summary>
    /// Every update is stored even when its render is skipped, so the next render that does happen
    /// shows the newest counts. Example: with the last render at tick 5000, an update at 5040 is
    /// stored but not drawn.
    /// </summary>
    private void OnDriveProgress(ShootingTransferProgress progress)
    {
        _driveProgress = progress;
        var now = Environment.TickCount64;
        // The Completed phase always renders, so the final state shows even within 100 ms of the last
        // render.
        if (progress.Phase != ShootingTransferPhase.Completed && now - _lastDriveRender < 100) return;

        _lastDriveRender = now;
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Until the first progress update arrives, the caption shows the starting text; afterwards it
    /// shows processed of total files.
    /// </summary>
    private string DriveProgressCaption => _driveProgress is { } progress
        ? L["Transfer_FileProgressFormat", progress.ProcessedFiles, progress.TotalFiles]
        : L["Drive_BackupStarting"];

    /// <summary>Whether this machine is among the holding hosts.</summary>
    private bool HeldHere => Presence.Any(entry => HostIdentity.IsThisMachine(entry.HostId));

    /// <summary>The archive drives holding a copy of the shooting, by name; null when there are none.</summary>
    private string? ArchivePlaces => Copies
        .Where(place => place.Kind == AssetCopyKind.ArchiveDrive)
        .Select(PlaceName)
        .ToList() is { Count: > 0 } places
        ? string.Join(", ", places)
        : null;

    /// <summary>
    /// Bucket and GoogleDrive places get fixed localized names. Any other kind is looked up in
    /// PlaceNames, falling back to the first eight characters of the id's default string form,
    /// which is the GUID's first group.
    /// </summary>
    private string PlaceName(ShootingCopyPlace place) => place.Kind switch
    {
        AssetCopyKind.Bucket => L["Copies_CloudStorage"],
        AssetCopyKind.GoogleDrive => L["Drive_CardTitle"],
        _ => PlaceNames.GetValueOrDefault(place.TargetId, place.TargetId.ToString()[..8])
    };

    /// <summary>
    /// A host copy is out of reach unless its TargetId is this installation, and an archive copy is
    /// out of reach when its drive is not connected. Every other kind is always treated as in
    /// reach.
    /// </summary>
    private bool IsOutOfReach(ShootingCopyPlace place) => place.Kind switch
    {
        AssetCopyKind.HostAsSource => place.TargetId != HostIdentity.InstallationId,
        AssetCopyKind.ArchiveDrive => !ConnectedDrives.Contains(place.TargetId),
        _ => false
    };

    /// <summary>Files kept only on an archive drive that is not connected.</summary>
    private int StrandedOnArchive => ShootingAssets.Count(asset =>
        asset.StorageLocation == StorageLocation.Archive
        && asset.Retention != AssetRetention.Discarded
        && (asset.ArchiveTargetId is not { } id || !ConnectedDrives.Contains(id)));

    /// <summary>
    /// Shared by release and restore. The one busy flag blocks starting either while the other
    /// runs, and the one token source lets CancelLocalCopy serve both.
    /// </summary>
    private bool _localCopyBusy;
    private bool _localCopyFailed;
    private string? _localCopyMessage;
    private ShootingTransferProgress? _localCopyProgress;
    private CancellationTokenSource? _localCopyCancellation;

    /// <summary>
    /// Returns at once while a release or restore is running. Otherwise it asks for a destructive
    /// confirmation and then has the local copy service free this shooting's local files.
    /// </summary>
    private async Task ReleaseLocalCopyAsync()
    {
        if (_localCopyBusy) return;

        var confirmed = await Dialogs.ConfirmAsync(
            L["LocalCopy_ReleaseTitle"],
            L["LocalCopy_ReleaseText"],
            new ConfirmDialogOptions { Destructive = true, ConfirmText = L["LocalCopy_Release"], CancelText = L["Action_Cancel"] });
        if (!confirmed.Confirmed) return;

        _localCopyBusy = true;
        _localCopyMessage = null;
        _localCopyFailed = false;
        _localCopyCancellation = new CancellationTokenSource();
        try
        {
            var result = await LocalCopies.ReleaseAsync(Shooting.Id, _localCopyCancellation.Token);
            // Any status other than Released is drawn in error style. NotFullyBackedUp still
            // reports the bytes freed, and a status not listed falls to the nothing-to-release
            // text.
            _localCopyFailed = result.Status != LocalCopyReleaseStatus.Released;
            _localCopyMessage = result.Status switch
            {
                LocalCopyReleaseStatus.Released => L["LocalCopy_ReleasedFormat", result.FilesDeleted, ByteSize.Format(result.BytesFreed)],
                LocalCopyReleaseStatus.NotFullyBackedUp => L["LocalCopy_NotBackedUp", ByteSize.Format(result.BytesFreed)],
                LocalCopyReleaseStatus.NoRemoteStorage => L["Backup_NoTarget"],
                LocalCopyReleaseStatus.InUse => L["LocalCopy_InUse"],
                _ => L["LocalCopy_NothingToRelease"]
            };
        }
        catch (OperationCanceledException)
        {
            // A cancellation leaves _localCopyFailed false, so its message is drawn as a hint.
            _localCopyMessage = L["Drive_BackupCancelled"];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _localCopyFailed = true;
            _localCopyMessage = L["LocalCopy_Failed"];
        }
        finally
        {
            _localCopyBusy = false;
            _localCopyCancellation?.Dispose();
            _localCopyCancellation = null;
        }

        // Raised after a completed, cancelled or IO-failed release, so the parent can reload
        // presence and copies.
        await Changed.InvokeAsync();
    }

    /// <summary>
    /// Restores the local originals from a surviving copy. With
    /// <paramref name="includeArchived"/> the files stranded on an archive drive are
    /// fetched too — the remedy of the stranded-file line.
    /// </summary>
    private async Task RestoreLocalCopyAsync(bool includeArchived = false)
    {
        // A second click while a release or restore runs is ignored; the shared busy flag guards
        // both.
        if (_localCopyBusy) return;

        _localCopyBusy = true;
        _localCopyMessage = null;
        _localCopyFailed = false;
        _localCopyProgress = null;
        _localCopyCancellation = new CancellationTokenSource();
        // Unlike release, restore registers a LocalRestore job and reports both file and byte
        // progress to it.
        var job = Activity.Start(BackgroundJobKind.LocalRestore, Shooting.Title);
        try
        {
            var result = await LocalCopies.RestoreAsync(
                Shooting.Id, includeArchived,
                new Progress<ShootingTransferProgress>(progress =>
                {
                    _localCopyProgress = progress;
                    Activity.Report(job, progress.ProcessedFiles, progress.TotalFiles, progress.CurrentFileName,
                        new TransferBytes(progress.ProcessedBytes, progress.TotalBytes, progress.Direction));
                    var now = Environment.TickCount64;
                    // Shares _lastDriveRender with the Drive backup and renders at most once per
                    // 100 ms, with no exemption for the last update. The final state is drawn by
                    // the render that follows the handler.
                    if (now - _lastDriveRender < 100) return;
                    _lastDriveRender = now;
                    _ = InvokeAsync(StateHasChanged);
                }),
                _localCopyCancellation.Token);
            // Any failed file marks the run failed, even when it was cancelled. For example, a
            // cancelled run with 2 failed files shows the cancelled text in error style.
            _localCopyFailed = result.Failed.Count > 0;
            _localCopyMessage = result switch
            {
                { Cancelled: true } => L["Drive_BackupCancelled"],
                { Failed: { Count: > 0 } failed } => L["LocalCopy_RestoreFailedFormat", failed.Count],
                _ => L["LocalCopy_RestoredFormat", result.Transferred]
            };
            // Finish is called in each branch rather than in finally. The job ends as incomplete
            // when files failed, and without an error code otherwise, including after a cancelled
            // result.
            Activity.Finish(job, _localCopyFailed ? "localrestore.incomplete" : null);
        }
        catch (OperationCanceledException)
        {
            // A thrown cancellation finishes the job without an error code.
            _localCopyMessage = L["Drive_BackupCancelled"];
            Activity.Finish(job, null);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            _localCopyFailed = true;
            // IO and invalid-operation errors show the restore-unavailable text and finish the job
            // as incomplete.
            _localCopyMessage = L["LocalCopy_RestoreUnavailable"];
            Activity.Finish(job, "localrestore.incomplete");
        }
        finally
        {
            _localCopyBusy = false;
            _localCopyProgress = null;
            _localCopyCancellation?.Dispose();
            _localCopyCancellation = null;
        }

        // Raised after every caught outcome, so the parent reloads presence and copy counts after
        // a restore.
        await Changed.InvokeAsync();
    }

    /// <summary>
    /// Signals whichever release or restore currently holds the token. When neither runs, it does
    /// nothing.
    /// </summary>
    private void CancelLocalCopy() => _localCopyCancellation?.Cancel();

    /// <summary>
    /// Shows the starting text until the first restore progress arrives.
    /// </summary>
    private string LocalCopyCaption => _localCopyProgress is { } progress
        ? L["Transfer_FileProgressFormat", progress.ProcessedFiles, progress.TotalFiles]
        : L["Drive_BackupStarting"];

    /// <summary>
    /// Built directly on RenderTreeBuilder. Each sequence number is a constant tied to one source
    /// position, which Blazor's diffing relies on, so added frames need new unique numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Backup state
        builder.OpenElement(0, "dt");
        builder.AddContent(1, L["Backup_CardTitle"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(2, "\n");
        builder.OpenElement(3, "dd");
        builder.AddAttribute(4, "class", "backup-status");
        // NoAssets shows a dash here and also hides the copy-places row, the Drive row and the
        // local-row buttons further down.
        if (BackupState == ShootingBackupState.NoAssets)
        {
            builder.AddMarkupContent(5, "—");
        }
        else
        {
            builder.OpenComponent<BbBadge>(6);
            // BackedUp is drawn as an outline badge and Pending as a secondary badge. Every other
            // state is drawn as destructive.
            builder.AddComponentParameter(7, "Variant", BackupState switch
            {
                ShootingBackupState.BackedUp => BadgeVariant.Outline,
                ShootingBackupState.Pending => BadgeVariant.Secondary,
                _ => BadgeVariant.Destructive
            });
            // The label key is built from the enum name; for example, Pending reads
            // Backup_State_Pending.
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(badge =>
                badge.AddContent(9, L[$"Backup_State_{BackupState}"].Value)));
            builder.CloseComponent();

            if (Shooting.LastBackupAt is { } lastBackup)
            {
                builder.OpenElement(10, "span");
                builder.AddAttribute(11, "class", "form-hint");
                // Converted to local time and formatted with "g", the current culture's short date
                // and time.
                builder.AddContent(12, lastBackup.ToLocalTime().ToString("g"));
                builder.CloseElement();
            }

            builder.OpenComponent<HelpTip>(13);
            builder.AddComponentParameter(14, "Text", L["Backup_NowHint"].Value);
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(tip =>
            {
                tip.OpenComponent<BbButton>(16);
                tip.AddComponentParameter(17, "Variant", ButtonVariant.Ghost);
                // The backup-now button is offered for every state except NoAssets; BackupNowAsync
                // does not check the state.
                tip.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BackupNowAsync));
                tip.AddAttribute(19, "ChildContent", (RenderFragment)(button =>
                    button.AddContent(20, L["Backup_Now"].Value)));
                tip.CloseComponent();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // Copy places
        if (BackupState != ShootingBackupState.NoAssets)
        {
            builder.OpenElement(21, "dt");
            builder.AddContent(22, L["Copies_Title"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n    ");
            builder.OpenElement(24, "dd");
            builder.AddAttribute(25, "class", "copy-places");
            // One line per copy place, in the order the parent supplies them.
            foreach (var place in Copies)
            {
                builder.OpenElement(26, "span");
                builder.AddAttribute(27, "class", "copy-place");
                builder.OpenElement(28, "span");
                builder.AddAttribute(29, "class", "copy-place-name");
                builder.AddContent(30, PlaceName(place));
                builder.CloseElement();
                builder.AddMarkupContent(31, "\n                ");
                builder.OpenElement(32, "span");
                builder.AddAttribute(33, "class", "form-hint");
                // Example: with 37 copyable files, Current 37 gives the all-files text, while
                // Current 30 gives 30 of 37.
                builder.AddContent(34, place.Current == _copyableCount
                    ? L["Copies_AllFormat", place.Current].Value
                    : L["Copies_PartialFormat", place.Current, _copyableCount].Value);
                // The excess of Assets over Current is shown as stale copies; for example, Assets
                // 32 and Current 30 adds 2 stale.
                if (place.Assets > place.Current)
                {
                    builder.AddMarkupContent(35, " · ");
                    builder.AddContent(36, L["Copies_StaleFormat", place.Assets - place.Current].Value);
                }
                // The out-of-reach note can stand beside the stale note on the same place.
                if (IsOutOfReach(place))
                {
                    builder.AddMarkupContent(37, " · ");
                    builder.AddContent(38, L["Copies_OutOfReach"].Value);
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // Exactly one place draws the single-place hint. Zero places, or two or more, draw
            // none.
            if (Copies.Count == 1)
            {
                builder.OpenElement(39, "span");
                builder.AddAttribute(40, "class", "form-hint");
                builder.AddContent(41, L["Copies_OnlyOnePlace"].Value);
                builder.CloseElement();
            }

            // Hidden on hosts without drive scanning and during a running archive copy. The
            // shell's Busy only disables the button.
            if (DriveScanner.IsSupported && !_archiveBusy)
            {
                builder.OpenComponent<HelpTip>(42);
                builder.AddComponentParameter(43, "Text", L["Copies_BackUpToDiskHint"].Value);
                builder.AddAttribute(44, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<BbButton>(45);
                    tip.AddComponentParameter(46, "Variant", ButtonVariant.Ghost);
                    tip.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginDiskBackupAsync));
                    tip.AddComponentParameter(48, "Disabled", Busy);
                    tip.AddAttribute(49, "ChildContent", (RenderFragment)(button =>
                        button.AddContent(50, L["Copies_BackUpToDisk"].Value)));
                    tip.CloseComponent();
                }));
                builder.CloseComponent();
            }

            if (_archivePickerOpen)
            {
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "form-field");
                builder.OpenComponent<BbLabel>(53);
                builder.AddAttribute(54, "ChildContent", (RenderFragment)(label =>
                    label.AddContent(55, L["Archive_PickTarget"].Value)));
                builder.CloseComponent();
                builder.AddMarkupContent(56, "\n                ");
                builder.OpenComponent<BbFormFieldSelect<Guid?>>(57);
                builder.AddComponentParameter(58, "Options", _archiveTargetOptions);
                builder.AddComponentParameter(59, "Placeholder", L["Archive_PickTarget"].Value);
                builder.AddComponentParameter(60, "Value", _archiveTargetChoice);
                builder.AddComponentParameter(61, "ValueChanged",
                    EventCallback.Factory.Create<Guid?>(this, value => _archiveTargetChoice = value));
                // ValueExpression is passed with Value and ValueChanged because form-field
                // components use it to identify the bound field.
                builder.AddComponentParameter(62, "ValueExpression", (Expression<Func<Guid?>>)(() => _archiveTargetChoice));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(63, "\n            ");
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "editing-actions");
                builder.OpenComponent<HelpTip>(66);
                builder.AddComponentParameter(67, "Text", L["Copies_BackUpToDiskHint"].Value);
                builder.AddAttribute(68, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<BbButton>(69);
                    tip.AddComponentParameter(70, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmArchiveTargetAsync));
                    // Disabled until a drive is chosen, and while the shell is busy.
                    tip.AddComponentParameter(71, "Disabled", !_archiveTargetChoice.HasValue || Busy);
                    tip.AddAttribute(72, "ChildContent", (RenderFragment)(button =>
                        button.AddContent(73, L["Copies_BackUpToDisk"].Value)));
                    tip.CloseComponent();
                }));
                builder.CloseComponent();
                builder.AddMarkupContent(74, "\n                ");
                builder.OpenComponent<BbButton>(75);
                builder.AddComponentParameter(76, "Variant", ButtonVariant.Outline);
                builder.AddComponentParameter(77, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelArchivePicker));
                builder.AddAttribute(78, "ChildContent", (RenderFragment)(button =>
                    button.AddContent(79, L["Action_Cancel"].Value)));
                builder.CloseComponent();
                builder.CloseElement();
            }

            // Shown only during the archive run, and only once progress reports a non-zero total.
            if (_archiveBusy && _moveProgress is { TotalFiles: > 0 } moving)
            {
                builder.OpenElement(80, "span");
                builder.AddAttribute(81, "class", "form-hint");
                builder.AddContent(82, L["Editing_MovingFormat", moving.ProcessedFiles, moving.TotalFiles].Value);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Google Drive
        if (DriveConnected && BackupState != ShootingBackupState.NoAssets)
        {
            builder.OpenElement(83, "dt");
            builder.AddContent(84, L["Drive_CardTitle"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(85, "\n    ");
            builder.OpenElement(86, "dd");
            builder.AddAttribute(87, "class", "backup-status");
            // While a run is going, only the caption and cancel are shown. Both scope buttons
            // return when the run ends.
            if (_driveRunning)
            {
                builder.OpenElement(88, "span");
                builder.AddAttribute(89, "class", "form-hint");
                builder.AddContent(90, DriveProgressCaption);
                builder.CloseElement();
                builder.AddMarkupContent(91, "\n            ");
                builder.OpenComponent<BbButton>(92);
                builder.AddComponentParameter(93, "Variant", ButtonVariant.Ghost);
                builder.AddComponentParameter(94, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDriveBackup));
                builder.AddAttribute(95, "ChildContent", (RenderFragment)(button =>
                    button.AddContent(96, L["Action_Cancel"].Value)));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<HelpTip>(97);
                builder.AddComponentParameter(98, "Text", L["Drive_BackupOriginalsHint"].Value);
                builder.AddAttribute(99, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<BbButton>(100);
                    tip.AddComponentParameter(101, "Variant", ButtonVariant.Ghost);
                    tip.AddComponentParameter(102, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => BackupToDriveAsync(GoogleDriveBackupScope.Originals)));
                    tip.AddAttribute(103, "ChildContent", (RenderFragment)(button =>
                        button.AddContent(104, L["Drive_BackupOriginals"].Value)));
                    tip.CloseComponent();
                }));
                builder.CloseComponent();
                builder.AddMarkupContent(105, "\n            ");
                builder.OpenComponent<HelpTip>(106);
                builder.AddComponentParameter(107, "Text", L["Drive_BackupExportsHint"].Value);
                builder.AddAttribute(108, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<BbButton>(109);
                    tip.AddComponentParameter(110, "Variant", ButtonVariant.Ghost);
                    tip.AddComponentParameter(111, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => BackupToDriveAsync(GoogleDriveBackupScope.Exports)));
                    tip.AddAttribute(112, "ChildContent", (RenderFragment)(button =>
                        button.AddContent(113, L["Drive_BackupExports"].Value)));
                    tip.CloseComponent();
                }));
                builder.CloseComponent();
            }

            // The last Drive outcome stays on screen until the next run clears it.
            if (_driveMessage != null)
            {
                builder.OpenElement(114, "span");
                builder.AddAttribute(115, "class", _driveFailed ? "form-error" : "form-hint");
                builder.AddContent(116, _driveMessage);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Where the local files stand
        builder.OpenElement(117, "dt");
        builder.AddContent(118, L["Hosts_LocalOn"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(119, "\n");
        builder.OpenElement(120, "dd");
        builder.AddAttribute(121, "class", "backup-status");
        // Lists host names when any host holds the files, with "?" for an entry without a host.
        // Otherwise it lists archive drive names, and otherwise shows the cloud-only text.
        builder.AddContent(122, Presence.Count > 0
            ? string.Join(", ", Presence.Select(entry => entry.Host?.Name ?? "?"))
            : ArchivePlaces ?? L["LocalCopy_CloudOnly"].Value);

        // During a release or restore, the caption and cancel button replace the action buttons,
        // and the stranded line is hidden.
        if (_localCopyBusy)
        {
            builder.OpenElement(123, "span");
            builder.AddAttribute(124, "class", "form-hint");
            builder.AddContent(125, LocalCopyCaption);
            builder.CloseElement();
            builder.OpenComponent<BbButton>(126);
            builder.AddComponentParameter(127, "Variant", ButtonVariant.Ghost);
            builder.AddComponentParameter(128, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelLocalCopy));
            builder.AddAttribute(129, "ChildContent", (RenderFragment)(button =>
                button.AddContent(130, L["Action_Cancel"].Value)));
            builder.CloseComponent();
        }
        else if (BackupState != ShootingBackupState.NoAssets)
        {
            // Release is offered when this machine holds the files. Restore is offered only when
            // it does not and a backup has been made; otherwise neither is offered.
            if (HeldHere)
            {
                builder.OpenComponent<HelpTip>(131);
                builder.AddComponentParameter(132, "Text", L["LocalCopy_ReleaseHint"].Value);
                builder.AddAttribute(133, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<BbButton>(134);
                    tip.AddComponentParameter(135, "Variant", ButtonVariant.Ghost);
                    tip.AddComponentParameter(136, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReleaseLocalCopyAsync));
                    tip.AddAttribute(137, "ChildContent", (RenderFragment)(button =>
                        button.AddContent(138, L["LocalCopy_Release"].Value)));
                    tip.CloseComponent();
                }));
                builder.CloseComponent();
            }
            else if (Shooting.LastBackupAt.HasValue)
            {
                builder.OpenComponent<HelpTip>(139);
                builder.AddComponentParameter(140, "Text", L["LocalCopy_RestoreHint"].Value);
                builder.AddAttribute(141, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<BbButton>(142);
                    tip.AddComponentParameter(143, "Variant", ButtonVariant.Ghost);
                    tip.AddComponentParameter(144, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => RestoreLocalCopyAsync(false)));
                    tip.AddAttribute(145, "ChildContent", (RenderFragment)(button =>
                        button.AddContent(146, L["LocalCopy_Restore"].Value)));
                    tip.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }

        // Unlike the buttons above, this line is not tied to the NoAssets check. It needs a past
        // backup, and its button restores with archived files included.
        var stranded = StrandedOnArchive;
        if (stranded > 0 && !_localCopyBusy && Shooting.LastBackupAt.HasValue)
        {
            builder.OpenElement(147, "span");
            builder.AddAttribute(148, "class", "form-hint");
            builder.AddContent(149, L["Archive_StrandedFormat", stranded].Value);
            builder.CloseElement();
            builder.AddMarkupContent(150, "\n        ");
            builder.OpenComponent<HelpTip>(151);
            builder.AddComponentParameter(152, "Text", L["Archive_FetchStrandedHint"].Value);
            builder.AddAttribute(153, "ChildContent", (RenderFragment)(tip =>
            {
                tip.OpenComponent<BbButton>(154);
                tip.AddComponentParameter(155, "Variant", ButtonVariant.Ghost);
                tip.AddComponentParameter(156, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => RestoreLocalCopyAsync(true)));
                tip.AddAttribute(157, "ChildContent", (RenderFragment)(button =>
                    button.AddContent(158, L["Archive_FetchStranded"].Value)));
                tip.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // The last release or restore outcome stays on screen until the next one clears it.
        if (_localCopyMessage != null)
        {
            builder.OpenElement(159, "span");
            builder.AddAttribute(160, "class", _localCopyFailed ? "form-error" : "form-hint");
            builder.AddContent(161, _localCopyMessage);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

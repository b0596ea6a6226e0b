using BlazorBlueprint.Components;
using BlazorBlueprint.Primitives;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Storage;
using ZalviRel.Core.Storage.Remote;
using ZalviRel.Core.Storage.Transfer;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Hosts;
using ZalviRel.Interfaces.Storage;
using ZalviRel.Interfaces.Storage.Backup;
using ZalviRel.Interfaces.Work;
using ZalviRel.UI.Components;
using ZalviRel.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages.Import;

/// <summary>The shooting label / transfer page (<c>/transfer</c>).</summary>
///
/// <remarks>
/// Pushes a prepared shooting from the Local Copy onto the remote storage and pulls a consolidated
/// one back — the answer to "what travels with me to the other station?". The two directions live
/// on one page so the operator sees the remote storage from both sides: everything that has been
/// pushed, onto which they can pull it. Removing a shooting from the remote storage again is an
/// explicit, deliberate action.
/// </remarks>
public partial class Transfer : ComponentBase, IDisposable
{
    [Inject]
    private IShootingTransferService Transfers { get; set; } = null!;

    [Inject]
    private ILocalCopyService LocalCopies { get; set; } = null!;

    [Inject]
    private IRemoteStorage RemoteStorage { get; set; } = null!;

    [Inject]
    private IShootingRepository Shootings { get; set; } = null!;

    [Inject]
    private DialogService Dialogs { get; set; } = null!;

    [Inject]
    private ToastService Toasts { get; set; } = null!;

    [Inject]
    private ICatalogNotifier Notifier { get; set; } = null!;

    [Inject]
    private ISettingsRepository Settings { get; set; } = null!;

    [Inject]
    private IBackupQueue BackupQueue { get; set; } = null!;

    [Inject]
    private IBackgroundActivity Activity { get; set; } = null!;

    [Inject]
    private IHostInventoryRepository HostInventory { get; set; } = null!;

    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = null!;

    // Only one transfer or bulk action runs at a time, so a push still disables pulling.
    private bool Busy => _running || _releasing || _restoring;

    private bool _loading = true;
    private bool _configured;

    private bool _running;
    private Guid? _pushShootingId;

    private ShootingTransferProgress? _progress;
    private ShootingTransferResult? _result;
    private CancellationTokenSource? _cancellation;
    private long _lastProgressRender;
    private Guid? _job;

    private IReadOnlyList<SelectOption<Guid?>> _shootingOptions = [];
    private IReadOnlyList<RemoteShooting> _remote = [];

    // The bulk actions both run for a while, disable every other control meanwhile, and show
    // how many shootings are already done — the bar fills per shooting, not per file.
    private bool _releasing;
    private string? _releaseMessage;
    private bool _releaseFailed;

    private bool _restoring;
    private string? _restoreMessage;
    private bool _restoreFailed;

    private int _bulkDone;
    private int _bulkTotal;

    protected override async Task OnInitializedAsync()
    {
        RemoteStorageSettings credentials = await RemoteStorage.GetSettingsAsync();
        _configured = credentials.IsConfigured;

        if (_configured)
        {
            await LoadShootingsAsync();
            await ReloadRemoteAsync();
        }

        _loading = false;
    }

    private async Task LoadShootingsAsync()
    {
        IReadOnlyList<Core.Models.Shootings.Shooting> shootings = await Shootings.GetAllAsync();
        // External material is never offered for push. Newest first, by production date,
        // falling back to creation time when there is none.
        _shootingOptions = [.. shootings
            .Where(shooting => shooting.Kind != ShootingKind.External)
            .OrderByDescending(shooting => shooting.ProductionDate ?? shooting.Created)
            .Select(shooting => new SelectOption<Guid?>(shooting.Id, ShootingDisplay.Label(shooting, L)))];
    }

    private async Task ReloadRemoteAsync()
    {
        try
        {
            _remote = await Transfers.ListRemoteAsync();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // An unreachable endpoint is normal while offline; the toast tells what failed.
            _remote = [];
            Toasts.Error(exception.Message, L["Transfer_ListFailed"]);
        }
    }

    private async Task PushAsync()
    {
        // The pattern both guards null and copies the id, so later changes to the selection don't
        // affect this push.
        if (Busy || _pushShootingId is not { } shootingId) return;

        // An unknown id gives an empty title for the activity entry, never null.
        string title = _shootingOptions.FirstOrDefault(option => option.Value == shootingId)?.Text ?? string.Empty;
        await RunAsync(title, token => Transfers.PushAsync(shootingId, new DelegateProgress<ShootingTransferProgress>(OnProgress), token));

        // The remote overview shows the freshly pushed shooting right away.
        await ReloadRemoteAsync();
    }

    private async Task PullAsync(RemoteShooting remote)
    {
        if (Busy) return;

        await RunAsync(remote.Title, token => Transfers.PullAsync(remote.ShootingId, false, new DelegateProgress<ShootingTransferProgress>(OnProgress), token));

        // Presence is published only when at least one file actually arrived. A cancelled or
        // failed pull leaves _result null or at zero and publishes nothing, though the shooting is
        // still passed on for backup.
        await AfterPullAsync([remote.ShootingId], !ReferenceEquals(_result, null) && _result.Transferred > 0 ? remote.ShootingId : null);
    }

    // After pulled shootings arrive: re-fetch the shooting list here and let the notifier
    // refresh every other page.
    private async Task AfterPullAsync(IEnumerable<Guid> pulled, Guid? arrivedHere)
    {
        try
        {
            // Failures in any later step are only toasted; the transfer itself already finished
            // and stays done.
            await LoadShootingsAsync();
            Notifier.Notify(CatalogArea.Shootings);

            // A shooting that actually arrived here is now present on this installation, so it
            // publishes its presence for the other installations' inventory.
            if (arrivedHere is { } arrived)
                await HostInventory.SetPresenceAsync(HostIdentity.InstallationId, HostIdentity.InstallationName, arrived);

            // Pulled shootings are enqueued for backup the same way a scan does, if enabled.
            if (RemoteStorageDefaults.IsAutoBackupEnabled(await Settings.GetValueAsync("AutoBackup")))
                foreach (Guid shootingId in pulled)
                    BackupQueue.Enqueue(shootingId);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Toasts.Error(exception.Message, L["Transfer_Failed"]);
        }
    }

    /// <summary>
    /// Holds the single transfer slot: _running feeds Busy, and the finally always releases it and
    /// finishes the activity job, whatever happened.
    /// </summary>
    private async Task RunAsync(string title, Func<CancellationToken, Task<ShootingTransferResult>> transfer)
    {
        _running = true;
        _progress = null;
        // Clearing the old result hides the previous summary while this transfer runs; on cancel
        // or error it stays null and no summary card appears.
        _result = null;
        using CancellationTokenSource cancellation = new();
        _cancellation = cancellation;
        CancellationToken token = cancellation.Token;

        Guid job = Activity.Start(BackgroundJobKind.Transfer, title);
        _job = job;

        try
        {
            _result = await transfer(token);
            // A partial result on cancellation — see `ShootingTransferResult.Cancelled`.
        }
        catch (OperationCanceledException)
        {
            // Cancel: the result stays empty, the page simply returns to idle.
        }
        catch (Exception exception)
        {
            // A vanished remote file, rejected credentials or a broken local copy — all
            // operator-facing: the toast is the whole handling.
            Toasts.Error(exception.Message, L["Transfer_Failed"]);
        }
        finally
        {
            Activity.Finish(job);
            _job = null;
            _running = false;
            _progress = null;
            _cancellation = null;
        }
    }

    // Brings everything on the remote storage back onto this station in one go.
    private async Task RestoreAllAsync()
    {
        if (Busy) return;

        // Shootings this station has deleted are left out, so restoring everything doesn't
        // quietly revive them.
        IReadOnlyList<Core.Models.Shootings.Shooting> deleted = await Shootings.GetDeletedAsync();
        HashSet<Guid> binned = [.. deleted.Select(shooting => shooting.Id)];
        // The candidate list comes from the page's cached _remote, not a fresh listing, so it
        // matches what the confirmation counts.
        List<RemoteShooting> candidates = [.. _remote.Where(remote => !binned.Contains(remote.ShootingId))];

        // Two clicks on purpose: the confirmation says how many shootings and how much data
        // the restore adds, counted from the page's own remote list.
        ConfirmDialogOptions confirmOptions = new();
        confirmOptions.ConfirmText = L["LocalCopy_RestoreAll"];
        confirmOptions.CancelText = L["Action_Cancel"];
        if (!(await Dialogs.ConfirmAsync(L["LocalCopy_RestoreAll"], L["LocalCopy_RestoreAllText", candidates.Count, ByteSize.Format(candidates.Sum(remote => remote.TotalBytes))], confirmOptions)).Confirmed)
        {
            return;
        }

        _restoring = true;
        _bulkDone = 0;
        // The bar fills per shooting: with 4 candidates, 3 done shows 75%.
        _bulkTotal = candidates.Count;
        _restoreMessage = null;
        _restoreFailed = false;
        // Unlike RunAsync this source isn't scoped by using; the finally below disposes it through
        // _cancellation, which still points at it because Busy blocks any other run.
        CancellationTokenSource cancellation = new();
        _cancellation = cancellation;
        CancellationToken token = cancellation.Token;

        Guid backgroundJob = Activity.Start(BackgroundJobKind.LocalRestore, L["LocalCopy_RestoreAllTitle"]);

        int arrived = 0, files = 0;
        long bytes = 0;
        int incomplete = 0;
        bool cancelled = false;

        try
        {
            // One shooting after the other.
            foreach (RemoteShooting remote in candidates)
            {
                // Cancellation is checked between shootings as well as inside RestoreAsync, so a
                // cancel during the last report still stops before the next shooting starts.
                token.ThrowIfCancellationRequested();

                try
                {
                    ShootingTransferResult result = await LocalCopies.RestoreAsync(
                        remote.ShootingId,
                        false,
                        new DelegateProgress<ShootingTransferProgress>(progress =>
                            Activity.Report(backgroundJob, _bulkDone, _bulkTotal, remote.Title, new TransferBytes(progress.ProcessedBytes, progress.TotalBytes, progress.Direction))),
                        token);

                    files += result.Transferred;
                    bytes += result.Bytes;
                    if (result.Transferred > 0) arrived++;

                    // A cancelled restore result ends the whole loop; its files still count above,
                    // so the summary includes what arrived before the cancel.
                    if (result.Cancelled)
                    {
                        cancelled = true;
                        break;
                    }

                    // Failed files count the shooting as incomplete rather than disappearing
                    // into a success message.
                    if (result.Failed.Count > 0) incomplete++;
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // One shooting's failure never stops the rest — the summary counts it.
                    incomplete++;
                }

                _bulkDone++;
                StateHasChanged();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves incomplete as it was, so the message can say both "cancelled"
            // and "incomplete".
            cancelled = true;
        }
        finally
        {
            _restoring = false;
            _cancellation?.Dispose();
            _cancellation = null;
            // Incomplete counts as a failure: the restore as a whole produced less than was asked of it.
            Activity.Finish(backgroundJob, errorCode: incomplete > 0 ? "localrestore.incomplete" : null);
        }

        _restoreFailed = incomplete > 0;
        // "Nothing to restore" needs both zero files and zero incomplete; with one failure and no
        // files the done message still shows, with the incomplete suffix.
        _restoreMessage = cancelled
            ? L["Drive_BackupCancelled"]
            : files == 0 && incomplete == 0
                ? L["LocalCopy_NothingToRestore"]
                : L["LocalCopy_RestoreAllDone", arrived, files, ByteSize.Format(bytes)];

        if (incomplete > 0) _restoreMessage += " " + L["LocalCopy_RestoreAllIncomplete", incomplete];

        // Only the first _bulkDone candidates were attempted, so only those are handed on; after a
        // cancel the untouched rest is neither reloaded nor queued for backup. Failed or
        // incomplete ones among them are still enqueued.
        await AfterPullAsync(candidates.Take(_bulkDone).Select(remote => remote.ShootingId), null);
    }

    private async Task ReleaseAllAsync()
    {
        if (Busy) return;

        // Two clicks: this releases the local copy of every shooting at once. Shootings locked
        // for editing are left out.
        ConfirmDialogOptions confirmOptions = new() { Destructive = true };
        confirmOptions.ConfirmText = L["LocalCopy_ReleaseAll"];
        confirmOptions.CancelText = L["Action_Cancel"];
        if (!(await Dialogs.ConfirmAsync(L["LocalCopy_ReleaseAll"], L["LocalCopy_ReleaseAllText"], confirmOptions)).Confirmed)
        {
            return;
        }

        IReadOnlyList<Core.Models.Shootings.Shooting> all = await Shootings.GetAllAsync();
        // Locked shootings are filtered out before counting, so _bulkTotal covers only shootings
        // actually attempted; ReleaseAsync can still report InUse when a lock was taken after
        // this query.
        List<Core.Models.Shootings.Shooting> eligible = [.. all.Where(shooting => shooting.EditingLockOwner is null)];

        _releasing = true;
        _bulkDone = 0;
        _bulkTotal = eligible.Count;
        _releaseMessage = null;
        _releaseFailed = false;
        CancellationTokenSource cancellation = new();
        _cancellation = cancellation;
        CancellationToken token = cancellation.Token;

        Guid job = Activity.Start(BackgroundJobKind.LocalRelease, L["LocalCopy_ReleaseAllTitle"]);

        int freedShootings = 0, files = 0;
        long bytes = 0;
        int kept = 0, failed = 0;

        try
        {
            // One shooting after the other.
            foreach (Core.Models.Shootings.Shooting shooting in eligible)
            {
                token.ThrowIfCancellationRequested();

                Activity.Report(job, _bulkDone, _bulkTotal, shooting.Title, bytes: null);
                try
                {
                    LocalCopyReleaseResult result = await LocalCopies.ReleaseAsync(shooting.Id, token);
                    files += result.FilesDeleted;
                    bytes += result.BytesFreed;
                    if (result.FilesDeleted > 0) freedShootings++;
                    // Shootings in use or not fully backed up are counted as kept, not as failed:
                    // the release deliberately left them in place.
                    if (result.Status is LocalCopyReleaseStatus.InUse or LocalCopyReleaseStatus.NotFullyBackedUp) kept++;
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // One shooting's failure never stops the rest — counted and reported in
                    // the summary below.
                    failed++;
                }

                _bulkDone++;
                StateHasChanged();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelled mid-way: already-released shootings stay released, the rest untouched —
            // the summary below still runs.
        }
        finally
        {
            _releasing = false;
            _cancellation?.Dispose();
            _cancellation = null;
            // A final report with no current item clears the shooting title from the activity
            // before Finish.
            Activity.Report(job, _bulkDone, _bulkTotal, detail: null, bytes: null);
            Activity.Finish(job, errorCode: failed > 0 ? "localrelease.incomplete" : null);
        }

        _releaseFailed = failed > 0;
        // Kept or failed shootings force the done message even when nothing was freed, so "nothing
        // to release" never hides them.
        _releaseMessage = files == 0 && kept == 0 && failed == 0
            ? L["LocalCopy_NothingToRelease"]
            : L["LocalCopy_ReleaseAllDone", freedShootings, files, ByteSize.Format(bytes)];

        if (kept > 0) _releaseMessage += " " + L["LocalCopy_ReleaseAllKept", kept];
        if (failed > 0)
        {
            _releaseMessage += " " + L["LocalCopy_Failed"];
        }
    }

    // Removing a shooting from the remote storage always asks first.
    private async Task RemoveAsync(RemoteShooting remote)
    {
        // No Busy check here; the remove buttons are disabled while Busy instead.
        ConfirmDialogOptions confirmOptions = new();
        confirmOptions.ConfirmText = L["Transfer_Remove"];
        confirmOptions.CancelText = L["Action_Cancel"];
        if (!(await Dialogs.ConfirmAsync(L["Transfer_Remove"], L["Transfer_RemoveConfirm", remote.Title], confirmOptions)).Confirmed)
            return;

        try
        {
            await Transfers.RemoveRemoteAsync(remote.ShootingId);
            // Straight off again: otherwise the row would sit there until the next page load.
            await ReloadRemoteAsync();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Toasts.Error(exception.Message, L["Transfer_RemoveFailed"]);
        }
    }

    private void Cancel() => _cancellation?.Cancel();

    // Progress arrives from the work thread. Every report goes to the background activity; the
    // page itself re-renders at most every 100ms, or when the transfer completes.
    private void OnProgress(ShootingTransferProgress progress)
    {
        // The last progress is kept even on skipped renders, so the next render shows the latest
        // state.
        _progress = progress;
        if (_job is { } job)
            Activity.Report(
                job,
                progress.ProcessedFiles,
                progress.TotalFiles,
                progress.CurrentFileName,
                new TransferBytes(progress.ProcessedBytes, progress.TotalBytes, progress.Direction));

        long now = Environment.TickCount64;
        // The Completed report always renders, even inside the 100ms window, so the last state on
        // screen is never a stale intermediate one.
        bool phaseChanged = progress.Phase == ShootingTransferPhase.Completed;
        // TickCount64 is monotonic milliseconds; starting from 0 means the first report of the
        // page always renders.
        if (phaseChanged || now - _lastProgressRender >= 100)
        {
            _lastProgressRender = now;
            // Progress arrives off the renderer's context, so StateHasChanged has to go through
            // InvokeAsync; the task is discarded so the transfer isn't held up by rendering.
            _ = InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// The resource key is built from the phase name, so each ShootingTransferPhase value needs a
    /// matching Transfer_Phase entry.
    /// </summary>
    private string PhaseLabel => _progress is { } progress
        ? L[$"Transfer_Phase{progress.Phase}"]
        : L["Transfer_PhaseComparing"];

    /// <summary>
    /// The clamp keeps the bar inside 0–100 if processed bytes run past the reported total; with no
    /// total yet it stays at 0.
    /// </summary>
    private string ProgressPercent => _progress is { TotalBytes: > 0 } progress
        ? Math.Clamp(progress.ProcessedBytes * 100d / progress.TotalBytes, 0, 100)
              .ToString("0", System.Globalization.CultureInfo.InvariantCulture)
        : "0";

    /// <summary>
    /// A zero total shows 0% rather than dividing by zero, e.g. when every shooting is locked.
    /// </summary>
    private string BulkPercent => _bulkTotal == 0
        ? "0"
        : Math.Clamp(_bulkDone * 100d / _bulkTotal, 0, 100)
              .ToString("0", System.Globalization.CultureInfo.InvariantCulture);

    private string ProgressCaption => _progress is not { } progress
        ? string.Empty
        : $"{L["Transfer_FileProgressFormat", progress.ProcessedFiles, progress.TotalFiles]} · {ByteSize.Format(progress.ProcessedBytes)} / {ByteSize.Format(progress.TotalBytes)}";

    public void Dispose()
    {
        // Leaving the page cancels a running transfer or bulk action instead of letting it
        // continue with nothing to show it.
        _cancellation?.Cancel();
        _cancellation?.Dispose();
    }
}

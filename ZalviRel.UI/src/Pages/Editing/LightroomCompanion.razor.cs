/*
 * Shows one shooting with its culling counters and offers Lightroom and client-delivery actions on
 * it. The counters are built from the shooting's assets, leaving out discarded and trashed ones.
 * Catalog and bridge change events lead to a debounced reload: each event cancels the pending
 * delay and starts a new one, so a burst ends in a single LoadAsync. The action methods set _busy,
 * or _writingKeywords for the keyword write, so they don't overlap one another. They report the
 * outcome in toasts, and most then reload with status. Event handlers subscribed in OnInitialized
 * are removed in Dispose, which also cancels a pending reload.
 */
using BlazorBlueprint.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

using ZalviRel.Core;
using ZalviRel.Core.Authentication;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Delivery;
using ZalviRel.Core.Editing;
using ZalviRel.Core.Editing.Lightroom;
using ZalviRel.Core.Editing.Lightroom.Results;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.UI.Components;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Editing;
using ZalviRel.UI.Services.Hosting;
using ZalviRel.UI.Services.Platform;
using ZalviRel.Interfaces.Delivery;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;

namespace ZalviRel.UI.Pages.Editing;

/// <summary>
/// Companion page for editing a shooting in Lightroom: the culling counters, the Lightroom
/// actions and the client delivery. It can be detached into a window of its own.
/// </summary>
[Route("/shootings/{Id:guid}/lightroom")]
public partial class LightroomCompanion : ComponentBase, IDisposable
{
    // Change events come in bursts; the page reloads once, on the trailing edge, after
    // they stop.
    private static readonly TimeSpan ReloadDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Result of the last asset query; the counters and PickedCount are both computed from this
    /// list.
    /// </summary>
    private IReadOnlyList<Asset> _assets = [];

    private Shooting? _shooting;
    /// <summary>
    /// Built from an empty list so the page has counters to render before the first load finishes.
    /// </summary>
    private LightroomCounters _counters = LightroomCounters.From([]);
    private LightroomShootingStatus? _status;
    private ShootingDeliveryStatus? _delivery;
    /// <summary>
    /// Cleared at the end of every LoadAsync, including when the shooting is not found.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set by every action except the keyword write; it is also the only flag that makes a pending
    /// reload skip.
    /// </summary>
    private bool _busy;
    private bool _writingKeywords;
    /// <summary>
    /// Localization key for the wait message; set only while OpenAsync runs.
    /// </summary>
    private string? _waitKey;

    /// <summary>
    /// Remembers that some scheduled reload asked for status; cleared only when a reload actually
    /// runs.
    /// </summary>
    private bool _reloadStatus;
    /// <summary>
    /// Token source for the one pending debounced reload; replaced on each schedule and disposed
    /// when superseded or on Dispose.
    /// </summary>
    private CancellationTokenSource? _reload;
    /// <summary>
    /// Checked by the scheduler and by the delayed reload so neither touches the page after
    /// disposal.
    /// </summary>
    private bool _disposed;

    /// <summary>Writing back is a second parallel Lightroom call; one write finishes before the next starts.</summary>
    private bool Busy => _busy || _writingKeywords;

    [Parameter] public Guid Id { get; set; }

    [Inject] private IShootingRepository Shootings { get; set; } = default!;
    [Inject] private IAssetRepository AssetRepository { get; set; } = default!;
    [Inject] private ILightroomBridge Bridge { get; set; } = default!;
    [Inject] private ICatalogNotifier Notifier { get; set; } = default!;
    [Inject] private EditingSessionProvider Session { get; set; } = default!;
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private DialogService Dialogs { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private PortfolioAvailability Portfolio { get; set; } = default!;
    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;
    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Inject] private ILogger<LightroomCompanion> Logger { get; set; } = default!;
    [Inject] private IEditingEndService EditingEnd { get; set; } = default!;

    /// <summary>
    /// Optional services, resolved from the container; <c>null</c> where the host does not
    /// offer them, and the delivery only where the portfolio is available.
    /// </summary>
    private ILightroomEditingService? Lightroom { get; set; }
    private IShootingDeliveryService? Delivery { get; set; }
    private ICompanionWindow? Window { get; set; }

    /// <summary>
    /// Falls back from the shooting's own client to the client of its project; null when neither is
    /// set.
    /// </summary>
    private string? ClientName => _shooting?.Client?.Name ?? _shooting?.Project?.Client?.Name;

    /// <summary>Whose lock the shooting carries; empty when nobody edits.</summary>
    private string LockOwnerName => _shooting?.EditingLockOwnerName ?? string.Empty;

    /// <summary>Whether another session or machine holds the editing lock.</summary>
    private bool IsLockHeldElsewhere =>
        _shooting is not null && EditingLockDefaults.IsHeldElsewhere(_shooting, Session.SessionId, HostIdentity.Id);

    /// <summary>The lock held elsewhere has run out.</summary>
    private bool IsLockExpired =>
        IsLockHeldElsewhere && EditingLockDefaults.IsExpired(_shooting, DateTime.UtcNow);

    /// <summary>The lock is held elsewhere and has not run out.</summary>
    private bool IsLockedByOther => IsLockHeldElsewhere && !IsLockExpired;

    /// <summary>Only by the session the shooting is locked on, and not while a write is running.</summary>
    private bool CanEndEditing =>
        !_busy && _shooting?.EditingLockOwner is not null && !IsLockHeldElsewhere;

    /// <summary>
    /// Counts over the loaded, non-discarded, non-trashed assets only.
    /// </summary>
    private int PickedCount => _assets.Count(asset => asset.EditorPick == EditorPick.Picked);

    protected override void OnInitialized()
    {
        // These subscriptions must be removed in Dispose, or the notifier and bridge keep calling
        // into a disposed page.
        Notifier.Changed += OnCatalogChanged;
        Bridge.StateChanged += OnBridgeChanged;

        // GetService returns null when the service is not registered, and every action checks for
        // null before use.
        Lightroom = Services.GetService<ILightroomEditingService>();
        // When the portfolio is unavailable the delivery service is not resolved at all, which
        // disables both delivery actions.
        Delivery = Portfolio.IsAvailable
            ? Services.GetService<IShootingDeliveryService>()
            : null;
        Window = Services.GetService<ICompanionWindow>();
    }

    /// <summary>
    /// Runs on the first render and again whenever Id changes, always fetching the Lightroom and
    /// delivery status too.
    /// </summary>
    protected override Task OnParametersSetAsync() => LoadAsync(withStatus: true);

    /// <summary>10/12 style counter; one place for the formatting.</summary>
    private static string Ratio(int part, int whole) =>
        $"{part}/{whole}";

    private async Task LoadAsync(bool withStatus)
    {
        // When no shooting is found, assets and counters are reset, but _status and _delivery keep
        // their previous values.
        _shooting = await Shootings.GetByIdAsync(Id);

        if (_shooting is null)
        {
            _assets = [];
            _counters = LightroomCounters.From(_assets);
            _loading = false;

            return;
        }

        _assets = await AssetRepository.QueryAsync(new AssetQuery
        {
            ShootingId = Id,
            ExcludeDiscarded = true,
            ExcludeTrashed = true
        });

        // Discarded and trashed pictures are left out of the query, so the counters
        // leave them out too.
        _counters = LightroomCounters.From(_assets);

        // With withStatus false only the shooting, assets and counters are refreshed.
        if (withStatus)
        {
            // Each status stays null when its optional service is missing.
            _status = Lightroom is null ? null : await Lightroom.GetStatusAsync(Id);
            _delivery = Delivery is null ? null : await Delivery.GetStatusAsync(Id);
        }

        _loading = false;
    }

    private void OnCatalogChanged(CatalogArea area)
    {
        // Other catalog areas don't affect this page and are ignored.
        switch (area)
        {
            case CatalogArea.Assets:
            case CatalogArea.Shootings:
                // Assets and the shooting change the counters and the Lightroom and delivery status.
                ScheduleReload(withStatus: true);
                break;
        }
    }

    private void OnBridgeChanged()
    {
        // The bridge event may arrive outside the renderer's context; InvokeAsync marshals the
        // immediate re-render there, before the debounced reload.
        InvokeAsync(StateHasChanged);

        // A cancel, a finished preview, a connection change.
        ScheduleReload(withStatus: true);
    }

    /// <summary>
    /// Runs inside InvokeAsync so the reload fields are only touched on the renderer's context.
    /// Example: events at 0, 200 and 400 ms cancel the first two delays, and one reload runs at
    /// about 900 ms.
    /// </summary>
    private void ScheduleReload(bool withStatus) => InvokeAsync(() =>
    {
        if (_disposed)
        {
            return;
        }

        // The status request is OR-ed in and kept until a reload actually runs.
        _reloadStatus |= withStatus;

        // Cancelling the previous token ends its Task.Delay early, so only the newest delay can
        // reach LoadAsync.
        _reload?.Cancel();
        _reload?.Dispose();
        _reload = new CancellationTokenSource();

        // Not awaited; the delay cancellation and the caught load failures are handled inside the
        // task.
        _ = ReloadLaterAsync(_reload.Token);
    });

    private async Task ReloadLaterAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(ReloadDelay, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancelled by a newer schedule or by Dispose; nothing is loaded.
            return;
        }

        // While an action runs the reload is dropped, not retried. The action's own LoadAsync
        // refreshes the page afterwards, and _reloadStatus stays set for the next schedule.
        if (_disposed || _busy)
        {
            return;
        }

        // The flag is read and cleared before the await, so events arriving during the load set it
        // anew for their own reload.
        var withStatus = _reloadStatus;
        _reloadStatus = false;

        try
        {
            await LoadAsync(withStatus);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            // Only HTTP and IO failures are caught; the page keeps showing the data from the
            // previous successful load.
            LogReloadFailed(Logger, Id, exception);
        }

        // Re-renders whether the load succeeded or failed.
        StateHasChanged();
    }

    private async Task OpenAsync()
    {
        if (_shooting is null || Busy || Lightroom is null)
        {
            return;
        }

        // Busy covers both flags, so none of the guarded actions can start until this one clears
        // _busy in finally.
        _busy = true;
        _waitKey = "Lightroom_Opening";

        try
        {
            // The dialogs and the session are handed over, and the open flow handles its own
            // prompts.
            var result = await LightroomOpenFlow.OpenAsync(Lightroom, Dialogs, L, Id, Session);

            LightroomOpenFlow.Report(Toasts, L, result);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            Toasts.Error(L["Lightroom_OpenFailedFormat", exception.Message], L["Lightroom_CardTitle"]);
        }
        finally
        {
            _busy = false;
            _waitKey = null;
        }

        // Runs after finally, so the page reloads even when opening failed, and it does so with
        // the flags already cleared.
        await LoadAsync(withStatus: true);
    }

    private async Task ReleaseAsync()
    {
        if (_shooting is null || Busy || Lightroom is null)
        {
            return;
        }

        // The confirmation is asked before _busy is set; cancelling it leaves the page unchanged.
        var confirm = await Dialogs.ConfirmAsync(
            L["LocalCopy_ReleaseTitle"],
            L["LocalCopy_ReleaseText"],
            new ConfirmDialogOptions { Destructive = true, ConfirmText = L["LocalCopy_Release"], CancelText = L["Action_Cancel"] });

        if (!confirm.Confirmed)
        {
            return;
        }

        _busy = true;

        try
        {
            // Besides HTTP and IO errors, this call's handler also catches
            // UnauthorizedAccessException.
            var release = await Lightroom.ReleaseOriginalsAsync(Id);

            ToastRelease(release);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            Toasts.Error(L["LocalCopy_Failed"], L["LocalCopy_Release"]);
        }
        finally
        {
            _busy = false;
        }

        await LoadAsync(withStatus: true);
    }

    /// <summary>
    /// Maps each release status to a toast; any status not listed falls to the generic failure
    /// message.
    /// </summary>
    private void ToastRelease(LightroomReleaseResult release)
    {
        var title = L["LocalCopy_Release"];

        switch (release.Status)
        {
            case LightroomReleaseStatus.Released:
                // Reports the number of deleted files and the freed bytes, formatted by
                // ByteSize.Format.
                Toasts.Success(L["LocalCopy_ReleasedFormat", release.FilesDeleted, ByteSize.Format(release.BytesFreed)], title);
                break;

            case LightroomReleaseStatus.NotFullyBackedUp:
                // A partial release still reports how many bytes were freed.
                Toasts.Warning(L["LocalCopy_NotBackedUp", ByteSize.Format(release.BytesFreed)], title);
                break;

            case LightroomReleaseStatus.NoRemoteStorage:
                Toasts.Error(L["Backup_NoTarget"], title);
                break;

            case LightroomReleaseStatus.MissingSmartPreviews:
                Toasts.Warning(L["Lightroom_ReleaseMissingPreviewsFormat", release.WithoutPreview], title);
                break;

            case LightroomReleaseStatus.NothingToRelease:
                Toasts.Warning(L["LocalCopy_NothingToRelease"], title);
                break;

            case LightroomReleaseStatus.Locked:
                // Uses the lock owner from the last loaded shooting, which can be stale until the
                // next reload.
                Toasts.Error(L["Editing_LockedMessage", LockOwnerName], L["Editing_LockedTitle"]);
                break;

            case LightroomReleaseStatus.NotConnected:
                Toasts.Error(L["Lightroom_NotConnected"], title);
                break;

            default:
                Toasts.Error(L["LocalCopy_Failed"], title);
                break;
        }
    }

    /// <summary>
    /// Writes the AI keywords of the shooting into Lightroom. Runs under its own flag
    /// instead of <see cref="_busy"/>.
    /// </summary>
    private async Task WriteAiKeywordsAsync()
    {
        if (_shooting is null || Busy || Lightroom is null)
        {
            return;
        }

        var title = L["Lightroom_AiKeywords"];
        // Only _writingKeywords is set, so this write does not make a pending reload skip, and the
        // method does not reload afterwards.
        _writingKeywords = true;

        try
        {
            var result = await Lightroom.WriteAiKeywordsAsync(Id);

            switch (result.Status)
            {
                case LightroomAiKeywordsStatus.Written:
                    Toasts.Success(L["Lightroom_AiKeywordsWrittenFormat", result.Written], title);
                    break;

                case LightroomAiKeywordsStatus.UpToDate:
                    Toasts.Success(L["Lightroom_AiKeywordsUpToDate"], title);
                    break;

                case LightroomAiKeywordsStatus.NotConnected:
                    Toasts.Error(L["Lightroom_NotConnected"], title);
                    break;

                case LightroomAiKeywordsStatus.NotInLightroom:
                    Toasts.Error(L["Lightroom_AiKeywordsNotInLightroom"], title);
                    break;

                case LightroomAiKeywordsStatus.Outdated:
                    Toasts.Error(L["Lightroom_PluginOutdated"], title);
                    break;

                case LightroomAiKeywordsStatus.Locked:
                    Toasts.Error(L["Editing_LockedMessage", LockOwnerName], L["Editing_LockedTitle"]);
                    break;

                default:
                    Toasts.Error(L["Lightroom_AiKeywordsFailed"], title);
                    break;
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            Toasts.Error(L["Lightroom_AiKeywordsFailed"], title);
        }
        finally
        {
            _writingKeywords = false;
        }
    }

    /// <summary>
    /// Ends this session's editing of the shooting; a failed move back is reported as such.
    /// </summary>
    private async Task EndEditingAsync()
    {
        // Checks _busy rather than Busy, like CanEndEditing, so ending is not blocked by a running
        // keyword write.
        if (_shooting is null || _busy)
        {
            return;
        }

        _busy = true;

        // Assigned only inside try; the catch returns before end would be read.
        EditingEndResult end;
        try
        {
            end = await EditingEnd.EndEditingAsync(Id, Session.SessionId);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Toasts.Error(L["Editing_MoveBackFailed"], L["Lightroom_CardTitle"]);

            // The finally block still clears _busy, but the page is not reloaded after this
            // failure.
            return;
        }
        finally
        {
            _busy = false;
        }

        // Reported after _busy is cleared; the reload follows only on this path.
        LightroomOpenFlow.ReportEnded(Toasts, L, end, L["Lightroom_CardTitle"]);

        await LoadAsync(withStatus: true);
    }

    private async Task DeliverAsync()
    {
        if (_shooting is null || Busy || Delivery is null)
        {
            return;
        }

        _busy = true;

        try
        {
            var result = await Delivery.DeliverAsync(Id);

            switch (result.Outcome)
            {
                // Creating and updating a gallery are reported the same way, with the item count.
                case ShootingDeliveryOutcome.Created:
                case ShootingDeliveryOutcome.Updated:
                    Toasts.Success(L["Delivery_GalleryReadyFormat", result.Items], L["Delivery_Title"]);
                    break;

                case ShootingDeliveryOutcome.NoKeepers:
                    Toasts.Warning(L["Delivery_NoKeepers"], L["Delivery_Title"]);
                    break;

                default:
                    // Every outcome not handled above is shown as shooting not found.
                    Toasts.Error(L["Shooting_NotFound"], L["Delivery_Title"]);
                    break;
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            Toasts.Error(L["Delivery_Failed"], L["Delivery_Title"]);
        }
        finally
        {
            _busy = false;
        }

        await LoadAsync(withStatus: true);
    }

    /// <summary>
    /// Asks first; the confirmation names the recipient.
    /// </summary>
    private async Task SendClientMailAsync()
    {
        if (_shooting is null || Busy || Delivery is null)
        {
            return;
        }

        // Tries the client email, then the project client's email, then the client name, else
        // empty. Example: with no direct client and a project client that has an email, that email
        // is shown.
        var recipient = _shooting.Client?.Email ?? _shooting.Project?.Client?.Email ?? ClientName ?? string.Empty;

        var confirm = await Dialogs.ConfirmAsync(
            L["Delivery_SendClientMail"],
            L["Delivery_ConfirmMailFormat", recipient],
            new ConfirmDialogOptions
            {
                ConfirmText = L["Delivery_SendClientMail"],
                CancelText = L["Action_Cancel"]
            });

        if (!confirm.Confirmed)
        {
            return;
        }

        // Set only after confirmation, so a dismissed dialog changes nothing.
        _busy = true;

        try
        {
            var result = await Delivery.SendClientMailAsync(Id);

            switch (result.Outcome)
            {
                case ClientMailOutcome.Queued:
                    // Prefers the recipient reported by the service over the one shown in the
                    // confirmation.
                    Toasts.Success(L["Delivery_MailQueuedFormat", result.Recipient ?? recipient], L["Delivery_Title"]);
                    break;

                case ClientMailOutcome.NoGallery:
                    Toasts.Warning(L["Delivery_NoGallery"], L["Delivery_Title"]);
                    break;

                case ClientMailOutcome.NoClientEmail:
                    Toasts.Warning(L["Delivery_NoClientEmail"], L["Delivery_Title"]);
                    break;

                case ClientMailOutcome.NoMailServer:
                    Toasts.Warning(L["Delivery_NoMailServer"], L["Delivery_Title"]);
                    break;

                default:
                    Toasts.Error(L["Shooting_NotFound"], L["Delivery_Title"]);
                    break;
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            Toasts.Error(L["Delivery_Failed"], L["Delivery_Title"]);
        }
        finally
        {
            _busy = false;
        }

        await LoadAsync(withStatus: true);
    }

    /// <summary>
    /// Opens this page in a window of its own and returns this one to the shooting.
    /// </summary>
    private void Detach()
    {
        // Returns without navigating when no window service is registered or the host doesn't
        // support it.
        var window = Window;

        if (window is not { IsSupported: true })
        {
            return;
        }

        // Opens the same route in the new window first, then moves this page back to the shooting
        // so the page isn't shown twice.
        window.Open($"shootings/{Id:D}/lightroom");

        Navigation.NavigateTo($"shootings/{Id:D}", replace: false, forceLoad: false);
    }

    /// <summary>
    /// Source-generated logging method; the exception is passed so the log entry keeps its details.
    /// </summary>
    [LoggerMessage(
        EventId = 1740092723,
        Level = LogLevel.Warning,
        Message = "The companion page could not reload shooting {ShootingId}; it keeps the last counters.")]
    private static partial void LogReloadFailed(ILogger logger, Guid shootingId, Exception exception);

    public void Dispose()
    {
        // Set first so reload callbacks already queued through InvokeAsync return without touching
        // the page.
        _disposed = true;
        Notifier.Changed -= OnCatalogChanged;
        Bridge.StateChanged -= OnBridgeChanged;

        // Cancels a pending delay, so its reload task returns instead of loading into a disposed
        // component.
        _reload?.Cancel();
        _reload?.Dispose();
        _reload = null;
    }
}

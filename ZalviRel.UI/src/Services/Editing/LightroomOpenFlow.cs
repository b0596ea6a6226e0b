/*
 * Opens a Lightroom session through the editing service and turns the results of opening and
 * ending into toasts. OpenAsync calls the service in a loop. When the reply is one of three
 * conditions that need the operator's answer, it asks through a confirm dialog, stores the answer
 * in a local flag or mode, and calls again with it. Report and ReportEnded map the final open and
 * end results to localized toasts, and Moment formats the times those messages show.
 */
using BlazorBlueprint.Components;
using ZalviRel.Core.Editing;
using ZalviRel.Core.Editing.Lightroom.Results;
using ZalviRel.Core.Storage.LightroomCatalog;
using ZalviRel.Interfaces.Editing;
using ZalviRel.UI.Localization;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Services.Editing;

/// <summary>
/// Opening and ending a Lightroom session, shared so a session behaves exactly the same wherever it is started.
/// Each confirmation repeats the open, because one prompt may be followed by another.
/// </summary>
public static class LightroomOpenFlow
{
    public static async Task<LightroomOpenResult> OpenAsync(ILightroomEditingService lightroom,
        DialogService dialogs, IStringLocalizer<Strings> l, Guid shootingId, EditingSessionProvider session)
    {
        // Answers carried between rounds: all three start at the no-prompt-answered state.
        var switchCatalog = false;
        var takeOver = false;
        var catalog = LightroomCatalogRestoreMode.OnlyIfMissing;

        // The guard on each prompt becomes false once that prompt is answered, so each of the
        // three prompts appears at most once. Three answered prompts plus one final call makes
        // four rounds.
        for (var round = 0; round < 4; round++)
        {
            // Each round sends the same session identity with every answer gathered so far.
            var result = await lightroom.OpenAsync(shootingId, session.SessionId, session.DisplayName,
                switchCatalog, takeOver, catalog);

            switch (result.Status)
            {
                // After switching has been confirmed, a repeated OtherCatalogOpen no longer
                // matches here and is returned as is through the default branch.
                case LightroomOpenStatus.OtherCatalogOpen when !switchCatalog:
                {
                    // The text names the open catalogue, or uses a generic label when the service
                    // names none.
                    var dialog = await dialogs.ConfirmAsync(l["Lightroom_SwitchTitle"],
                        l["Lightroom_SwitchText", result.OpenCatalog ?? l["Lightroom_AnotherCatalog"].Value],
                        new ConfirmDialogOptions { ConfirmText = l["Lightroom_SwitchAction"], CancelText = l["Action_Cancel"] });
                    // Cancelling returns the prompt status itself, and Report shows no toast for
                    // it.
                    if (!dialog.Confirmed) return result;
                    switchCatalog = true;
                    continue;
                }

                case LightroomOpenStatus.Locked when !takeOver:
                {
                    if (!await AskTakeOverAsync(dialogs, l, result.LockedBy, result.BackedUpAt)) return result;
                    takeOver = true;
                    continue;
                }

                case LightroomOpenStatus.CatalogDiffers when catalog == LightroomCatalogRestoreMode.OnlyIfMissing:
                {
                    // Confirming takes the cloud copy and cancelling keeps the local one; both
                    // times are shown through Moment.
                    var dialog = await dialogs.ConfirmAsync(l["Lightroom_CatalogDiffersTitle"],
                        l["Lightroom_CatalogDiffersText", Moment(result.BackedUpAt), Moment(result.LocalChangedAt)],
                        new ConfirmDialogOptions { ConfirmText = l["Lightroom_CatalogTakeCloud"], CancelText = l["Lightroom_CatalogKeepLocal"] });
                    // Either choice leaves OnlyIfMissing, so this prompt is shown at most once per open.
                    catalog = dialog.Confirmed ? LightroomCatalogRestoreMode.TakeCloud : LightroomCatalogRestoreMode.KeepLocal;
                    continue;
                }

                // Any other status, including a prompt status whose answer was already given, ends
                // the loop.
                default:
                    return result;
            }
        }

        return new LightroomOpenResult(LightroomOpenStatus.Failed, 0, 0);
    }

    /// <summary>True when the operator confirms taking over a shooting held by another session.</summary>
    public static async Task<bool> AskTakeOverAsync(DialogService dialogs,
        IStringLocalizer<Strings> l, string? holder, DateTime? backedUpAt)
    {
        // When there is no backup time, a separate text is used, so the message never shows the
        // dash placeholder.
        var dialog = await dialogs.ConfirmAsync(l["Editing_TakeOverTitle"],
            backedUpAt is { } utc
                ? l["Editing_TakeOverText", holder ?? string.Empty, Moment(utc)]
                : l["Editing_TakeOverTextNever", holder ?? string.Empty],
            new ConfirmDialogOptions { ConfirmText = l["Editing_TakeOver"], CancelText = l["Action_Cancel"], Destructive = true });
        return dialog.Confirmed;
    }

    /// <summary>
    /// The toast for the outcome of an open. Prompts that went unanswered show nothing.
    /// </summary>
    public static void Report(ToastService toasts, IStringLocalizer<Strings> l, LightroomOpenResult result)
    {
        var title = l["Lightroom_CardTitle"];
        switch (result.Status)
        {
            case LightroomOpenStatus.Opened:
                // With 40 photos and 3 missing, a warning names both counts; with 0 missing, a
                // success toast names just the 40.
                if (result.Missing > 0) toasts.Warning(l["Lightroom_OpenedMissingFormat", result.Photos, result.Missing], title);
                else toasts.Success(l["Lightroom_OpenedFormat", result.Photos], title);
                return;

            case LightroomOpenStatus.NoPhotos:
                toasts.Warning(l["Lightroom_NoPhotos"], title);
                return;

            case LightroomOpenStatus.NotConnected:
                toasts.Error(l["Lightroom_NotConnected"], title);
                return;

            case LightroomOpenStatus.NoTemplate:
                toasts.Error(l["Lightroom_OpenNoTemplate"], title);
                return;

            case LightroomOpenStatus.DidNotStart:
                toasts.Error(l["Lightroom_OpenDidNotStart"], title);
                return;

            case LightroomOpenStatus.NotInstalled:
                toasts.Error(l["Lightroom_OpenNotInstalled"], title);
                return;

            case LightroomOpenStatus.Locked:
            case LightroomOpenStatus.OtherCatalogOpen:
            case LightroomOpenStatus.CatalogDiffers:
                return;

            // Failed and any status not listed above come here and show the service's error text,
            // or an empty string if it has none.
            default:
                toasts.Error(l["Lightroom_OpenFailedFormat", result.Error ?? string.Empty], title);
                return;
        }
    }

    /// <summary>
    /// What ending a session reports. The one that matters is that a withheld Lightroom backup is called out
    /// plainly: a delivery must not read the same whether or not its catalogue made it back.
    /// </summary>
    public static void ReportEnded(ToastService toasts, IStringLocalizer<Strings> l, EditingEndResult ended, string title)
    {
        // Only an explicit false warns. The catalogue is checked before the project, so when both
        // backups are withheld only the catalogue warning appears.
        if (ended.CatalogBackedUp == false)
        {
            // A recorded time produces a "not backed up since" message; no time produces the
            // "never backed up" text.
            toasts.Warning(ended.CatalogBackedUpAt is { } when
                ? l["Editing_EndedCatalogNotBackedUp", Moment(when)]
                : l["Editing_EndedCatalogNeverBackedUp"], title);
            return;
        }

        if (ended.ProjectBackedUp == false)
        {
            toasts.Warning(ended.ProjectBackedUpAt is { } when
                ? l["Editing_EndedProjectNotBackedUp", Moment(when)]
                : l["Editing_EndedProjectNeverBackedUp"], title);
            return;
        }

        toasts.Success(l["Editing_EndedMessage"], title);
    }

    /// <summary>
    /// Converts to local time and formats it with the current culture's general short date and time
    /// pattern ("g"). A null value gives a dash.
    /// </summary>
    public static string Moment(DateTime? utc) =>
        utc is { } when ? when.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture) : "—";
}

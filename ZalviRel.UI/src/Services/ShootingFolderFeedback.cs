using BlazorBlueprint.Components;
using ZalviRel.Core.Editing.Resolve;
using ZalviRel.Core.Ingest.Folders;
using ZalviRel.UI.Localization;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Services;

/// <summary>
/// Turns a <see cref="ShootingFolderMoveResult"/> into admin-console toasts: a moved folder
/// confirms, a refused one warns with the plain reason (plus a further warning when the linked
/// project was not renamed), an existing target errors.
/// </summary>
public static class ShootingFolderFeedback
{
    /// <summary>Reports the outcome of one move; <c>unchanged</c> results say nothing.</summary>
    public static void Report(
        ToastService toasts,
        IStringLocalizer<Strings> localizer,
        ShootingFolderMoveResult result)
    {
        if (result.Status == ShootingFolderMoveStatus.Unchanged)
        {
            return;
        }
        var title = localizer["ShootingFolder_Title"];
        // Only Moved carries a folder argument; every other status maps to a resource key named
        // "ShootingFolder_" plus the enum name, so a new status needs a matching string.
        var message = result.Status == ShootingFolderMoveStatus.Moved
            ? localizer["ShootingFolder_Moved", result.Folder!]
            : localizer["ShootingFolder_" + result.Status];
        // Severity tracks the status: Moved is success, an existing target is an error, and
        // any other refusal is a warning.
        switch (result.Status)
        {
            case ShootingFolderMoveStatus.Moved:
                toasts.Success(message, title);
                break;
            case ShootingFolderMoveStatus.TargetExists:
                toasts.Error(message, title);
                break;
            default:
                toasts.Warning(message, title);
                break;
        }
        // The project warning is independent of the move status, so it can follow a success toast
        // as a second toast.
        if (result.ResolveProject is { Status: not BridgeStatus.Ok } bridge)
        {
            toasts.Warning(
                localizer["ShootingFolder_ResolveProjectNotRenamed", bridge.Message ?? bridge.Status.ToString()],
                title);
        }
    }

    /// <summary>Reports a batch move (a day folder): the success, or the refusal tally.</summary>
    public static void ReportBatch(
        ToastService toasts,
        IStringLocalizer<Strings> localizer,
        ShootingFolderBatchResult result)
    {
        if (result.IsSilent)
        {
            return;
        }
        var title = localizer["ShootingFolder_Title"];
        // With no refusals a single success toast reports the moved count.
        if (result.Refused.Count == 0)
        {
            toasts.Success(localizer["ShootingFolder_BatchMoved", result.Moved], title);
            return;
        }
        // Each refusal becomes one sentence of count and localized reason, joined with spaces,
        // e.g. two entries give "2 … 1 …" inside the refused message.
        var reasons = string.Join(
            " ",
            result.Refused.Select(entry => localizer["ShootingFolder_BatchReason", entry.Value, localizer["ShootingFolder_" + entry.Key]]));
        toasts.Warning(
            localizer["ShootingFolder_BatchRefused", result.Moved, reasons],
            title);
    }
}

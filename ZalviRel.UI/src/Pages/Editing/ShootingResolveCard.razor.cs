/*
 * Code-behind for a shooting's DaVinci Resolve card, with four actions: open the shooting in
 * Resolve, export the project, release the local original files, and import renders. Each action
 * returns early if the parent reports Busy. Otherwise it raises BusyChanged with true, does its
 * work inside try/finally so BusyChanged with false always follows, and then fires Changed so the
 * page reloads lock and backup state. An early return inside the try, or an exception that is not
 * caught, still clears Busy but skips Changed. Each outcome is shown as one toast chosen from the
 * status value that the Resolve service returns.
 */
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Editing.Resolve;
using ZalviRel.Core.Ingest;
using ZalviRel.Core.Ingest.Scan;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Editing;
using ZalviRel.Interfaces.Ingest;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.UI.Components;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Editing;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace ZalviRel.UI.Pages.Editing;

/// <summary>
/// The shooting's DaVinci Resolve surface. Actions: <b>Open in Resolve</b>, <b>Export project</b>,
/// <b>Release originals</b> and <b>Import renders</b>.
/// </summary>
public partial class ShootingResolveCard
{
    /// <summary>
    /// Renders are looked for in ShootFolder/Output/Resolve; for a shoot folder D:\Shoots\S1 that
    /// is D:\Shoots\S1\Output\Resolve.
    /// </summary>
    private const string OutputFolderName = "Output";
    private const string ResolveRenderFolderName = "Resolve";

    [Inject] private ZalviRel.Interfaces.Editing.IDaVinciResolveEditingService ResolveService { get; set; } = null!;
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private DialogService Dialogs { get; set; } = null!;
    [Inject] private IAssetRepository AssetRepository { get; set; } = null!;
    [Inject] private ISettingsRepository Settings { get; set; } = null!;
    [Inject] private IIngestService IngestService { get; set; } = null!;

    [Parameter, EditorRequired] public Shooting Shooting { get; set; } = null!;
    [Parameter] public int ClipCount { get; set; }
    [Parameter] public bool LockedByOther { get; set; }
    /// <summary>
    /// The card never sets Busy itself: it asks the parent through BusyChanged and reads the value
    /// back on the next render, so the Busy guards see only what the parent has passed down.
    /// </summary>
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<bool> BusyChanged { get; set; }

    /// <summary>Takes the shooting's editing lock (false if another workstation holds it).</summary>
    [Parameter, EditorRequired] public Func<Task<bool>> AcquireLock { get; set; } = null!;

    /// <summary>Fires after an operation, so the page reloads the derived state (lock, backup facts).</summary>
    [Parameter] public EventCallback Changed { get; set; }

    private async Task OpenAsync()
    {
        if (Busy)
        {
            return;
        }

        await BusyChanged.InvokeAsync(true);
        try
        {
            // The editing lock is taken before anything goes to Resolve; when it is refused, the
            // return still runs the finally that clears Busy, but Changed is not fired.
            if (!await AcquireLock())
            {
                return;
            }

            var opened =
                await ResolveService.OpenAsync(
                    Shooting.Id,
                    includeAllAssets: true);
            // Statuses without a case here show no toast; exceptions from OpenAsync are not
            // caught, so they leave through the finally and skip Changed.
            switch (opened.Status)
            {
                case DaVinciResolveOpenStatus.Opened:
                    // WithoutOriginals is tested before the clip count, so a proxy-only open
                    // reports proxies even when ImportedClipCount is 0; a normal open of 0 clips
                    // warns instead of reporting success.
                    if (opened.WithoutOriginals)
                    {
                        Toasts.Info(
                            L["Resolve_OpenedWithProxies"],
                            L["Resolve_CardTitle"]);
                        break;
                    }
                    if (opened.ImportedClipCount == 0)
                    {
                        Toasts.Warning(
                            L["Resolve_NoClips"],
                            L["Resolve_CardTitle"]);
                        break;
                    }
                    Toasts.Success(
                        L["Resolve_OpenedFormat", opened.ImportedClipCount],
                        L["Resolve_CardTitle"]);
                    break;
                case DaVinciResolveOpenStatus.NotRunning:
                    Toasts.Error(
                        L["Resolve_NotRunning"],
                        L["Resolve_CardTitle"]);
                    break;
                case DaVinciResolveOpenStatus.ScriptingUnavailable:
                    Toasts.Error(
                        L["Resolve_ScriptingUnavailable"],
                        L["Resolve_CardTitle"]);
                    break;
                case DaVinciResolveOpenStatus.NoAssets:
                    Toasts.Warning(
                        L["Resolve_NoClipFiles"],
                        L["Resolve_CardTitle"]);
                    break;
                case DaVinciResolveOpenStatus.Busy:
                    Toasts.Warning(
                        L["Resolve_Busy"],
                        L["Resolve_CardTitle"]);
                    break;
                case DaVinciResolveOpenStatus.BridgeError:
                    Toasts.Error(
                        L["Resolve_BridgeErrorFormat", opened.ErrorDetail ?? ""],
                        L["Resolve_CardTitle"]);
                    break;
                case DaVinciResolveOpenStatus.ProjectFileUnavailable:
                    Toasts.Warning(
                        L["Resolve_ProjectFileUnavailable"],
                        L["Resolve_CardTitle"]);
                    break;
            }
        }
        finally
        {
            await BusyChanged.InvokeAsync(false);
        }

        await Changed.InvokeAsync();
    }

    private async Task ExportProjectAsync()
    {
        if (Busy)
        {
            return;
        }

        await BusyChanged.InvokeAsync(true);
        try
        {
            var exported = await ResolveService.ExportProjectAsync(Shooting.Id);
            switch (exported.Status)
            {
                // A fresh export and an export that was already current both show the same success
                // message.
                case DaVinciResolveExportStatus.Exported:
                case DaVinciResolveExportStatus.UpToDate:
                    Toasts.Success(
                        L["Resolve_ExportSucceeded"],
                        L["Resolve_CardTitle"]);
                    break;
                case DaVinciResolveExportStatus.NotRunning:
                    Toasts.Error(
                        L["Resolve_NotRunning"],
                        L["Resolve_CardTitle"]);
                    break;
                case DaVinciResolveExportStatus.ScriptingUnavailable:
                    Toasts.Error(
                        L["Resolve_ScriptingUnavailable"],
                        L["Resolve_CardTitle"]);
                    break;
                case DaVinciResolveExportStatus.Busy:
                    Toasts.Warning(
                        L["Resolve_Busy"],
                        L["Resolve_CardTitle"]);
                    break;
                case DaVinciResolveExportStatus.Failed:
                    Toasts.Error(
                        L["Resolve_ExportFailedFormat", exported.ErrorDetail ?? ""],
                        L["Resolve_CardTitle"]);
                    break;
                case DaVinciResolveExportStatus.ProjectFileNewer:
                    Toasts.Warning(
                        L["Resolve_ProjectFileNewer"],
                        L["Resolve_CardTitle"]);
                    break;
                case DaVinciResolveExportStatus.Conflict:
                    Toasts.Warning(
                        L["Resolve_PushConflict"],
                        L["Resolve_CardTitle"]);
                    break;
                case DaVinciResolveExportStatus.NotSent:
                    Toasts.Warning(
                        L["Resolve_NotSentFormat", exported.ErrorDetail ?? ""],
                        L["Resolve_CardTitle"]);
                    break;
            }
        }
        finally
        {
            await BusyChanged.InvokeAsync(false);
        }

        await Changed.InvokeAsync();
    }

    /// <summary>
    /// Confirms, then frees the workstation's copy of the shooting's original video files.
    /// </summary>
    private async Task ReleaseOriginalsAsync()
    {
        if (Busy)
        {
            return;
        }

        // Confirmation comes before Busy is raised, so the card is not blocked while the dialog is
        // open; cancelling returns without firing Changed.
        var confirmation = await Dialogs.ConfirmAsync(
            L["LocalCopy_ReleaseTitle"],
            L["Resolve_ReleaseText"],
            new ConfirmDialogOptions
            {
                ConfirmText = L["Resolve_ReleaseButton"],
                CancelText = L["Action_Cancel"],
                Destructive = true,
            });
        if (!confirmation.Confirmed)
        {
            return;
        }

        await BusyChanged.InvokeAsync(true);
        try
        {
            try
            {
                var release = await ResolveService.ReleaseOriginalsAsync(Shooting.Id);
                ToastRelease(release);
            }
            catch (Exception exception) when (
                exception is HttpRequestException or IOException or UnauthorizedAccessException)
            {
                Toasts.Error(L["LocalCopy_Failed"], L["Resolve_ReleaseButton"]);
            }
        }
        finally
        {
            await BusyChanged.InvokeAsync(false);
        }

        await Changed.InvokeAsync();
    }

    /// <summary>
    /// Turns a release result into one toast. The Released case formats the file count and the
    /// freed bytes into the message, and the default case reports a generic failure for any status
    /// not listed.
    /// </summary>
    private void ToastRelease(
        Core.Editing.Resolve.Proxies.ResolveReleaseResult release)
    {
        var title = L["Resolve_ReleaseButton"];
        switch (release.Status)
        {
            // Released is localized here from the typed fields.
            case Core.Editing.Resolve.Proxies.ResolveReleaseStatus.Released:
                Toasts.Success(
                    L["LocalCopy_ReleasedFormat", release.FilesDeleted, ByteSize.Format(release.BytesFreed)],
                    title);
                break;
            case Core.Editing.Resolve.Proxies.ResolveReleaseStatus.NothingToRelease:
                Toasts.Warning(L["LocalCopy_NothingToRelease"], title);
                break;
            case Core.Editing.Resolve.Proxies.ResolveReleaseStatus.NotFullyBackedUp:
                // The byte count shown for a shooting that is not fully backed up comes from
                // BytesFreed, the same field the Released case uses.
                Toasts.Warning(
                    L["LocalCopy_NotBackedUp", ByteSize.Format(release.BytesFreed)],
                    title);
                break;
            case Core.Editing.Resolve.Proxies.ResolveReleaseStatus.MissingProxies:
                Toasts.Warning(
                    L["Resolve_ReleaseMissingProxiesFormat", release.WithoutProxy],
                    title);
                break;
            case Core.Editing.Resolve.Proxies.ResolveReleaseStatus.NoRemoteStorage:
                Toasts.Error(L["Backup_NoTarget"], title);
                break;
            case Core.Editing.Resolve.Proxies.ResolveReleaseStatus.Locked:
                // The owner name comes from the Shooting parameter as it was last passed in, and a
                // null name becomes an empty string in the message.
                Toasts.Error(
                    L["Editing_LockedMessage", Shooting.EditingLockOwnerName ?? string.Empty],
                    L["Editing_LockedTitle"]);
                break;
            default:
                Toasts.Error(L["LocalCopy_Failed"], title);
                break;
        }
    }

    /// <summary>
    /// Links the renders named like the shooting's videos to them, then files the other new renders
    /// of the Resolve render folder into the shooting as assets of their own.
    /// </summary>
    private async Task ImportRendersAsync()
    {
        if (Busy)
        {
            return;
        }

        await BusyChanged.InvokeAsync(true);
        try
        {
            // The render folder is derived from the project location, and its absence stops the
            // import with a warning before any linking or scanning happens. Because that return is
            // inside the try, Changed is not fired.
            var location = await ResolveService.LocateProjectAsync(Shooting.Id);
            var folder = Path.Combine(location.ShootFolder, OutputFolderName, ResolveRenderFolderName);
            if (!Directory.Exists(folder))
            {
                Toasts.Warning(L["Resolve_NoRenders"], L["Resolve_ImportRendersButton"]);
                return;
            }

            // Linking runs before the asset query and the scan, and its count is reported in the
            // final toast next to the import count.
            var linked = await ResolveService.LinkRendersAsync(Shooting.Id);
            var shootingAssets = await AssetRepository.QueryAsync(new AssetQuery { ShootingId = Shooting.Id });
            var scan = await IngestService.ScanAsync(folder);
            // A scanned file is kept only if the ingest scan does not already know it, it is not
            // marked as returning, and its name does not match a video asset of this shooting.
            // Renders that match a video are left to the linker, so only the other new renders
            // become assets of their own.
            IReadOnlyList<IngestScanItem> renders =
                [.. scan.Items.Where(item => !item.IsKnown && item.Returning is null && !ClaimedByTheLinker(shootingAssets, item))];
            // When nothing is left after filtering, ImportAsync is not called and 0 is reported.
            // Otherwise a new scan result keeps the original SourceRoot and UnreadablePaths but
            // carries only the filtered Items, and is imported into this shooting.
            var imported = renders.Count == 0 ? 0 : (await IngestService.ImportAsync(new IngestScanResult
            {
                SourceRoot = scan.SourceRoot,
                Items = renders,
                UnreadablePaths = scan.UnreadablePaths,
            }, Shooting.Id)).ImportedCount;
            Toasts.Success(L["Resolve_RendersImportedFormat", imported, linked], L["Resolve_ImportRendersButton"]);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or IOException or UnauthorizedAccessException)
        {
            Toasts.Error(L["Resolve_ImportRendersFailed"], L["Resolve_ImportRendersButton"]);
        }
        finally
        {
            await BusyChanged.InvokeAsync(false);
        }

        await Changed.InvokeAsync();
    }

    /// <summary>
    /// Whether <paramref name="item"/> is claimed by the Linker: a video file whose name without
    /// extension matches a video asset already ingested into this shooting.
    /// </summary>
    private static bool ClaimedByTheLinker(
        IReadOnlyList<Asset> shootingAssets,
        IngestScanItem item)
    {
        // The match is case-insensitive between the asset's FileName and the scanned file name
        // with its extension removed. For example, a render A001.mov becomes A001 and is claimed
        // by a Video asset whose FileName is A001 or a001. Assets that are not Video never claim a
        // render, and an empty asset list claims none.
        return shootingAssets.Any(asset =>
            asset is Video &&
            string.Equals(
                asset.FileName,
                Path.GetFileNameWithoutExtension(item.File.FileName),
                StringComparison.OrdinalIgnoreCase));
    }
}

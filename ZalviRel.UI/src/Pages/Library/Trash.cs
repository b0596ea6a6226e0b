/*
 * Shows the recycle bin page. On first load it reads the retention setting, and then LoadAsync
 * queries six repositories concurrently. The results become one list of binned clients, projects,
 * shootings, collections and materials, newest first, plus binned assets grouped by shooting. Both
 * lists are rebuilt wholesale after each completed restore or purge, and the render tree reads
 * only _entries, _groups, _retentionDays and _busy. All action handlers share the one _busy flag,
 * which disables buttons and makes overlapping clicks return early. Purges confirm in a dialog and
 * pass the assets the repository returns to an optional file-cleanup service, and refusals surface
 * as warning toasts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using BlazorBlueprint.Components;
using ZalviRel.Core.Maintenance;
using ZalviRel.Core.Media;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Collections;
using ZalviRel.Core.Models.Materials;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Media;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.UI.Components;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages.Library;

/// <summary>
/// The recycle bin: deleted hierarchy items and materials in one grid, binned assets
/// grouped by their shooting. Everything can be restored; purging needs the
/// catalog-administration policy and asks for confirmation first.
/// </summary>
[Route("/trash")]
public class Trash : ComponentBase
{
    /// <summary>
    /// Attribute name added to each plain element so that the selectors of the component's scoped
    /// stylesheet match it.
    /// </summary>
    private const string CssScope = "b-thn6u82uj6";

    /// <summary>
    /// Policy name shared by the three AuthorizeView blocks; only users who meet it see purge
    /// buttons, while restore buttons render for anyone who reaches the page.
    /// </summary>
    private const string AdministrationPolicy = "catalog-administration";

    /// <summary>
    /// Single gate for all restore and purge handlers: each returns at once while it is set, and
    /// every button renders Disabled from it. It is cleared in finally blocks, so a thrown
    /// exception does not leave the page locked.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Binned hierarchy items and materials, newest deletion first; LoadAsync replaces the whole
    /// list and never mutates it in place.
    /// </summary>
    private IReadOnlyList<TrashEntry> _entries = Array.Empty<TrashEntry>();

    /// <summary>
    /// One group per distinct ShootingId, including a single group for assets whose ShootingId is
    /// null.
    /// </summary>
    private IReadOnlyList<TrashedGroup> _groups = Array.Empty<TrashedGroup>();

    /// <summary>
    /// The 30 only holds until OnInitializedAsync replaces it with the parsed setting; zero means
    /// purging is manual, which switches the hint text.
    /// </summary>
    private int _retentionDays = 30;

    private bool RetentionIsManual => _retentionDays == 0;

    [Inject]
    private IClientRepository ClientRepository { get; set; } = default!;

    [Inject]
    private IProjectRepository ProjectRepository { get; set; } = default!;

    [Inject]
    private IShootingRepository ShootingRepository { get; set; } = default!;

    [Inject]
    private ICollectionRepository CollectionRepository { get; set; } = default!;

    [Inject]
    private IAssetBinRepository AssetBinRepository { get; set; } = default!;

    [Inject]
    private IMaterialRepository MaterialRepository { get; set; } = default!;

    [Inject]
    private ISettingsRepository Settings { get; set; } = default!;

    [Inject]
    private IServiceProvider Services { get; set; } = default!;

    [Inject]
    private IPortfolioRenditionService Renditions { get; set; } = default!;

    [Inject]
    private IThumbnailUrlProvider Thumbnails { get; set; } = default!;

    [Inject]
    private DialogService Dialogs { get; set; } = default!;

    [Inject]
    private ToastService Toasts { get; set; } = default!;

    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = default!;

    /// <summary>
    /// Reads the retention setting before the first load so the hint renders with the stored value;
    /// the default argument is an empty cancellation token, as in every repository call here.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        string value = await Settings.GetValueAsync("TrashRetentionDays", default);
        _retentionDays = TrashDefaults.ParseRetentionDays(value);
        await LoadAsync();
    }

    /// <summary>
    /// Starts all six queries before awaiting any, so they run concurrently, then rebuilds both
    /// lists. Parent-in-bin flags come from Id sets of binned clients, projects and shootings, so
    /// they only reflect parents that are in this same snapshot.
    /// </summary>
    private async Task LoadAsync()
    {
        Task<IReadOnlyList<Client>> clientsTask = ClientRepository.GetDeletedAsync(default);
        Task<IReadOnlyList<Project>> projectsTask = ProjectRepository.GetDeletedAsync(default);
        Task<IReadOnlyList<Shooting>> shootingsTask = ShootingRepository.GetDeletedAsync(default);
        Task<IReadOnlyList<Collection>> collectionsTask = CollectionRepository.GetDeletedAsync(default);
        Task<IReadOnlyList<Asset>> assetsTask = AssetBinRepository.GetTrashedAsync(default);
        Task<IReadOnlyList<Material>> materialsTask = MaterialRepository.GetAllAsync(true, default);

        // WhenAll waits for every query, and the awaits below only unwrap finished tasks; if any
        // query fails, the exception leaves the method before either list is replaced.
        await Task.WhenAll(clientsTask, projectsTask, shootingsTask, collectionsTask, assetsTask, materialsTask);

        IReadOnlyList<Client> clients = await clientsTask;
        IReadOnlyList<Project> projects = await projectsTask;
        IReadOnlyList<Shooting> shootings = await shootingsTask;
        IReadOnlyList<Collection> collections = await collectionsTask;

        // Sets make each parent check a constant-time lookup; for example, a project whose
        // ClientId is in binnedClients gets flagged, so restoring it warns that its client stays
        // binned.
        HashSet<Guid> binnedClients = clients.Select(client => client.Id).ToHashSet();
        HashSet<Guid> binnedProjects = projects.Select(project => project.Id).ToHashSet();
        HashSet<Guid> binnedShootings = shootings.Select(shooting => shooting.Id).ToHashSet();

        var entries = new List<TrashEntry>();

        // Clients have no parent here, so their flag is false; a missing DeletedAt becomes
        // DateTime.MinValue and sorts to the end.
        entries.AddRange(clients.Select(client => new TrashEntry(
            TrashKind.Client, client.Id, client.Name, client.DeletedAt.GetValueOrDefault(), false)));

        // A project is flagged only when it has a ClientId and that client is binned; a null
        // ClientId leaves it unflagged.
        entries.AddRange(projects.Select(project => new TrashEntry(
            TrashKind.Project, project.Id, project.Title, project.DeletedAt.GetValueOrDefault(),
            project.ClientId is { } clientId && binnedClients.Contains(clientId))));

        // A shooting is flagged when either its project or, directly, its client is binned; for
        // example, a ProjectId that is live plus a ClientId that is binned still gives true.
        entries.AddRange(shootings.Select(shooting => new TrashEntry(
            TrashKind.Shooting, shooting.Id, shooting.Title, shooting.DeletedAt.GetValueOrDefault(),
            (shooting.ProjectId is { } projectId && binnedProjects.Contains(projectId))
                || (shooting.ClientId is { } clientId && binnedClients.Contains(clientId)))));

        // Collections are never flagged; their label comes from CollectionLabel, which prefers a
        // title in the current UI language and falls back to the slug.
        entries.AddRange(collections.Select(collection => new TrashEntry(
            TrashKind.Collection, collection.Id, CollectionLabel(collection), collection.DeletedAt.GetValueOrDefault(), false)));

        // Only materials with TrashedAt set are kept from this result, and TrashedAt serves as
        // their deletion time in the shared sort.
        IReadOnlyList<Material> materials = await materialsTask;

        entries.AddRange(materials
            .Where(material => material.TrashedAt is not null)
            .Select(material => new TrashEntry(
                TrashKind.Material, material.Id, material.FileName, material.TrashedAt.GetValueOrDefault(), false)));

        // The descending sort mixes all kinds by time, so a material trashed today lists above a
        // client deleted last week.
        _entries = [.. entries.OrderByDescending(entry => entry.DeletedAt)];

        IReadOnlyList<Asset> assets = await assetsTask;

        // GroupBy keeps the order in which each ShootingId first appears, and null ShootingIds
        // form one group. The title is taken from the first asset's Shooting, or the localized
        // fallback when that navigation is null. ShootingInBin needs a non-null key that is found
        // among the binned shootings.
        _groups = [.. assets
            .GroupBy(asset => asset.ShootingId)
            .Select(group => new TrashedGroup(
                group.Key,
                group.First().Shooting?.Title ?? L["Trash_AssetsWithoutShooting"].Value,
                [.. group],
                group.Key is { } shootingId && binnedShootings.Contains(shootingId)))];
    }

    /// <summary>
    /// Restores one or many assets in a single UntrashAsync call, then toasts and reloads. The
    /// label is used only in the plural message; repository exceptions are not caught here, and the
    /// finally only resets _busy.
    /// </summary>
    private async Task RestoreAssetsAsync(IReadOnlyCollection<Asset> assets, string label)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;

        try
        {
            // The collection expression gathers the asset ids into one collection so a single bulk
            // call covers all of them.
            await AssetBinRepository.UntrashAsync([.. assets.Select(asset => asset.Id)], default);

            // One asset names its file, and several show count and label; for example, three
            // assets from a shooting titled Beach give the plural format with 3 and Beach.
            Toasts.Success(
                assets.Count == 1
                    ? L["Trash_Restored", FileNameOf(assets.First())]
                    : L["Trash_AssetsRestoredFormat", assets.Count, label],
                L["Nav_Trash"]);

            await LoadAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Confirms, purges the given assets, removes their files through RemoveFilesAsync and reloads.
    /// _busy is checked before the dialog but raised only after confirmation, so the gate covers
    /// the repository call and the cleanup.
    /// </summary>
    private async Task PurgeAssetsAsync(IReadOnlyCollection<Asset> assets, string label)
    {
        if (_busy)
        {
            return;
        }

        // single picks the wording of both title and message; the title names the file for one
        // asset, and otherwise shows the count plus the group label.
        bool single = assets.Count == 1;

        string title = single
            ? L["Trash_PurgeTitle", FileNameOf(assets.First())]
            : L["Trash_PurgeAssetsTitleFormat", assets.Count, label];

        string message = L[single ? "Trash_PurgeAssetConfirm" : "Trash_PurgeAssetsConfirm"];

        var options = new ConfirmDialogOptions
        {
            Destructive = true,
            ConfirmText = L["Trash_Purge"],
            CancelText = L["Action_Cancel"],
        };

        // A cancelled dialog returns before _busy is set and before any repository call.
        if (!(await Dialogs.ConfirmAsync(title, message, options)).Confirmed)
        {
            return;
        }

        _busy = true;

        try
        {
            // The repository returns the assets it actually purged, and those, not the requested
            // ones, drive file removal and the count.
            IReadOnlyList<Asset> doomed = await AssetBinRepository.PurgeAsync([.. assets.Select(asset => asset.Id)], default);

            // Files are removed only after the repository purge returns; if the purge throws,
            // cleanup is skipped.
            await RemoveFilesAsync(doomed);

            // When the repository reports no purged assets, the page reloads without a success
            // toast.
            if (doomed.Count == 0)
            {
                await LoadAsync();
                return;
            }

            // The plural count uses doomed.Count, not the number requested, so a request for 5
            // with 3 purged reports 3.
            Toasts.Success(
                single
                    ? L["Trash_Purged", FileNameOf(assets.First())]
                    : L["Trash_AssetsPurgedFormat", doomed.Count, label],
                L["Nav_Trash"]);

            await LoadAsync();
        }
        catch (Exception exception) when (IsRefusal(exception))
        {
            // A refusal leaves the lists as they were, with no reload; any other exception
            // propagates after finally clears _busy.
            Toasts.Warning(L["Trash_PurgeRefused"], L["Nav_Trash"]);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Treats a local UnauthorizedAccessException or an HTTP 403 as a permission refusal, and
    /// nothing else. An UnauthorizedAccessException from file cleanup never reaches this check,
    /// because RemoveFilesAsync catches it first.
    /// </summary>
    private static bool IsRefusal(Exception exception) =>
        exception is UnauthorizedAccessException
            or HttpRequestException { StatusCode: HttpStatusCode.Forbidden };

    /// <summary>
    /// Restores one grid entry through the repository for its kind, then toasts and reloads; unlike
    /// purging, no confirmation is asked.
    /// </summary>
    private async Task RestoreAsync(TrashEntry entry)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;

        try
        {
            switch (entry.Kind)
            {
                case TrashKind.Client:
                    await ClientRepository.RestoreAsync(entry.Id, default);
                    break;

                case TrashKind.Project:
                    await ProjectRepository.RestoreAsync(entry.Id, default);
                    break;

                case TrashKind.Shooting:
                    await ShootingRepository.RestoreAsync(entry.Id, default);
                    break;

                case TrashKind.Material:
                    await MaterialRepository.RestoreAsync(entry.Id, default);
                    break;

                // Default covers Collection; after the restore, the collection id is also queued
                // with the rendition service, which no other kind does.
                default:
                    await CollectionRepository.RestoreAsync(entry.Id, default);
                    Renditions.Enqueue(entry.Id);
                    break;
            }

            // ParentInBin comes from the last load: the item returns while its parent stays
            // binned, so a warning replaces the success toast.
            if (entry.ParentInBin)
            {
                Toasts.Warning(L["Trash_RestoredWithoutParent", entry.Label], L["Nav_Trash"]);
            }
            else
            {
                Toasts.Success(L["Trash_Restored", entry.Label], L["Nav_Trash"]);
            }

            await LoadAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Confirms, purges one entry, then removes the files of any assets the purge returns; material
    /// entries get their own confirmation text.
    /// </summary>
    private async Task PurgeAsync(TrashEntry entry)
    {
        if (_busy)
        {
            return;
        }

        string title = L["Trash_PurgeTitle", entry.Label];
        string message = L[entry.Kind == TrashKind.Material ? "Trash_PurgeMaterialConfirm" : "Trash_PurgeConfirm"];

        var options = new ConfirmDialogOptions
        {
            Destructive = true,
            ConfirmText = L["Trash_Purge"],
            CancelText = L["Action_Cancel"],
        };

        if (!(await Dialogs.ConfirmAsync(title, message, options)).Confirmed)
        {
            return;
        }

        _busy = true;

        try
        {
            // Every switch branch assigns it, as definite assignment requires before
            // RemoveFilesAsync reads it.
            IReadOnlyList<Asset> doomed;

            switch (entry.Kind)
            {
                case TrashKind.Client:
                    doomed = await ClientRepository.PurgeAsync(entry.Id, default);
                    break;

                case TrashKind.Project:
                    doomed = await ProjectRepository.PurgeAsync(entry.Id, default);
                    break;

                case TrashKind.Shooting:
                    doomed = await ShootingRepository.PurgeAsync(entry.Id, default);
                    break;

                // Materials and collections go through helpers that return an empty list, so
                // RemoveFilesAsync returns early for them.
                case TrashKind.Material:
                    doomed = await PurgeMaterialAsync(entry.Id);
                    break;

                default:
                    doomed = await PurgeCollectionAsync(entry.Id);
                    break;
            }

            await RemoveFilesAsync(doomed);

            // Unlike PurgeAssetsAsync, this success toast shows even when the returned list is
            // empty.
            Toasts.Success(L["Trash_Purged", entry.Label], L["Nav_Trash"]);

            await LoadAsync();
        }
        catch (Exception exception) when (IsRefusal(exception))
        {
            Toasts.Warning(L["Trash_PurgeRefused"], L["Nav_Trash"]);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Fits the collection purge into the shared return shape; no asset list comes back, so no
    /// files are removed for it.
    /// </summary>
    private async Task<IReadOnlyList<Asset>> PurgeCollectionAsync(Guid id)
    {
        await CollectionRepository.PurgeAsync(id, default);
        return Array.Empty<Asset>();
    }

    /// <summary>
    /// Materials are purged through DeleteAsync and, as with collections, report no assets for file
    /// cleanup.
    /// </summary>
    private async Task<IReadOnlyList<Asset>> PurgeMaterialAsync(Guid id)
    {
        await MaterialRepository.DeleteAsync(id, default);
        return Array.Empty<Asset>();
    }

    /// <summary>
    /// Removes files through an optional service: GetService returns null when IPurgedFileCleanup
    /// is not registered, and then nothing happens. IO and access errors become a warning that
    /// files were kept; the repository purge has already completed and is not undone.
    /// </summary>
    private async Task RemoveFilesAsync(IReadOnlyList<Asset> doomed)
    {
        if (doomed.Count == 0 || Services.GetService<IPurgedFileCleanup>() is not { } cleanup)
        {
            return;
        }

        try
        {
            await cleanup.RemoveAsync(doomed, default);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Toasts.Warning(L["Trash_FilesKept"], L["Nav_Trash"]);
        }
    }

    /// <summary>
    /// Picks the text whose Culture equals the two-letter UI language code, by ordinal
    /// case-sensitive match, else the first text; a blank or missing title falls back to Slug. For
    /// example, under de-CH the code is de, so an entry with Culture de wins; with no texts at all
    /// the slug is shown.
    /// </summary>
    private static string CollectionLabel(Collection collection)
    {
        string culture = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

        CollectionText? text = collection.Texts.FirstOrDefault(entry => string.Equals(entry.Culture, culture, StringComparison.Ordinal))
            ?? collection.Texts.FirstOrDefault();

        if (!string.IsNullOrWhiteSpace(text?.Title))
        {
            return text.Title;
        }

        return collection.Slug;
    }

    /// <summary>
    /// Anything not matched, which here is only Collection, gets the collection label, mirroring
    /// the default branches in RestoreAsync and PurgeAsync.
    /// </summary>
    private string KindLabel(TrashKind kind) => kind switch
    {
        TrashKind.Client => L["Trash_KindClient"],
        TrashKind.Project => L["Trash_KindProject"],
        TrashKind.Shooting => L["Trash_KindShooting"],
        TrashKind.Material => L["Trash_KindMaterial"],
        _ => L["Trash_KindCollection"],
    };

    /// <summary>
    /// Concatenates with no separator, so any dot must already be in FileExtension; BuildGroup
    /// builds the same string inline for tiles.
    /// </summary>
    private static string FileNameOf(Asset asset) => asset.FileName + asset.FileExtension;

    /// <summary>
    /// Asks the provider for a URL keyed by whatever AssetDisplay.Hash returns for the asset.
    /// </summary>
    private string ThumbnailOf(Asset asset) => Thumbnails.GetThumbnailUrl(AssetDisplay.Hash(asset));

    /// <summary>
    /// Converts to local time, then formats with the current culture's short date and time pattern;
    /// ToLocalTime treats a DateTime of unspecified kind as UTC.
    /// </summary>
    private static string Moment(DateTime deletedAt) =>
        deletedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    /// <summary>
    /// Builds the page title, heading, retention hint, an empty state, the entries grid and the
    /// asset card. Sequence numbers are fixed per source position and stay unique across the helper
    /// methods, which keeps the diff between renders stable; reusing one elsewhere would confuse
    /// it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.AddContent(2, (string)L["PageTitle_Format", L["Nav_Trash"].Value]);
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");

        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "admin-page");
        __builder.AddAttribute(6, CssScope);

        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "page-header");
        __builder.AddAttribute(9, CssScope);
        __builder.OpenElement(10, "h1");
        __builder.AddAttribute(11, CssScope);
        __builder.AddContent(12, (string)L["Nav_Trash"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\n\n    ");

        __builder.OpenElement(14, "p");
        __builder.AddAttribute(15, "class", "form-hint");
        __builder.AddAttribute(16, CssScope);
        // Zero retention shows the manual-purge hint, and any other value is formatted into the
        // retention text.
        __builder.AddContent(17, RetentionIsManual
            ? (string)L["Trash_RetentionManualHint"]
            : (string)L["Trash_RetentionHintFormat", _retentionDays]);
        __builder.CloseElement();

        // The empty state appears only when both lists are empty; otherwise either section can
        // render on its own.
        if (_entries.Count == 0 && _groups.Count == 0)
        {
            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "class", "empty-state");
            __builder.AddAttribute(20, CssScope);
            __builder.OpenElement(21, "h2");
            __builder.AddAttribute(22, CssScope);
            __builder.AddContent(23, (string)L["Trash_EmptyTitle"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(24, "\n            ");
            __builder.OpenElement(25, "p");
            __builder.AddAttribute(26, CssScope);
            __builder.AddContent(27, (string)L["Trash_EmptyText"]);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        if (_entries.Count > 0)
        {
            BuildEntriesGrid(__builder);
        }

        // All asset groups share one card, and each is written by BuildGroup into the card
        // content's builder.
        if (_groups.Count > 0)
        {
            __builder.OpenComponent<BbCard>(93);
            __builder.AddComponentParameter(94, "Class", "mt-4");
            __builder.AddAttribute(95, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<BbCardHeader>(96);
                __builder2.AddAttribute(97, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<BbCardTitle>(98);
                    __builder3.AddAttribute(99, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        __builder4.AddContent(100, (string)L["Trash_AssetsTitle"]);
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(101, "\n            ");

                __builder2.OpenComponent<BbCardContent>(102);
                __builder2.AddAttribute(103, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    foreach (TrashedGroup group in _groups)
                    {
                        BuildGroup(__builder3, group);
                    }
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }

        __builder.CloseElement();
    }

    /// <summary>
    /// Paged grid of fifty rows per page, keyed by Id so row components follow their entry across
    /// reloads.
    /// </summary>
    private void BuildEntriesGrid(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<BbDataGrid<TrashEntry>>(28);
        __builder.AddComponentParameter(29, "Items", _entries);
        __builder.AddComponentParameter(30, "ItemKey", (Func<TrashEntry, object>)(entry => entry.Id));
        __builder.AddComponentParameter(31, "Class", "mt-4 grid-fill");
        __builder.AddComponentParameter(32, "TableClass", "grid-fill-table");
        __builder.AddComponentParameter(33, "ShowPagination", true);
        __builder.AddComponentParameter(34, "PageSize", 50);
        __builder.AddAttribute(35, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<BbDataGridTemplateColumn<TrashEntry>>(36);
            __builder2.AddComponentParameter(37, "Title", (string)L["Trash_ColumnKind"]);
            __builder2.AddComponentParameter(38, "Width", "140px");
            __builder2.AddComponentParameter(39, "CellTemplate", (RenderFragment<TrashEntry>)(entry => __builder3 =>
            {
                __builder3.OpenComponent<BbBadge>(40);
                __builder3.AddComponentParameter(41, "Variant", BadgeVariant.Secondary);
                __builder3.AddAttribute(42, "ChildContent", (RenderFragment)(__builder4 =>
                {
                    __builder4.AddContent(43, KindLabel(entry.Kind));
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(44, "\n\n                ");

            __builder2.OpenComponent<BbDataGridTemplateColumn<TrashEntry>>(45);
            __builder2.AddComponentParameter(46, "Title", (string)L["Field_Name"]);
            __builder2.AddComponentParameter(47, "CellTemplate", (RenderFragment<TrashEntry>)(entry => __builder3 =>
            {
                __builder3.OpenElement(48, "div");
                __builder3.AddAttribute(49, "class", "trash-label");
                __builder3.AddAttribute(50, CssScope);
                __builder3.OpenElement(51, "span");
                __builder3.AddAttribute(52, CssScope);
                __builder3.AddContent(53, entry.Label);
                __builder3.CloseElement();

                // The outline badge marks an item whose parent is still binned, matching the
                // warning that RestoreAsync gives.
                if (entry.ParentInBin)
                {
                    __builder3.OpenComponent<BbBadge>(54);
                    __builder3.AddComponentParameter(55, "Variant", BadgeVariant.Outline);
                    __builder3.AddAttribute(56, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        __builder4.AddContent(57, (string)L["Trash_ParentInBin"]);
                    }));
                    __builder3.CloseComponent();
                }

                __builder3.CloseElement();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(58, "\n                ");

            __builder2.OpenComponent<BbDataGridTemplateColumn<TrashEntry>>(59);
            __builder2.AddComponentParameter(60, "Title", (string)L["Trash_ColumnDeletedAt"]);
            __builder2.AddComponentParameter(61, "Width", "180px");
            __builder2.AddComponentParameter(62, "CellTemplate", (RenderFragment<TrashEntry>)(entry => __builder3 =>
            {
                __builder3.AddContent(63, Moment(entry.DeletedAt));
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(64, "\n                ");

            __builder2.OpenComponent<BbDataGridTemplateColumn<TrashEntry>>(65);
            __builder2.AddComponentParameter(66, "Title", "");
            __builder2.AddComponentParameter(67, "Width", "260px");
            __builder2.AddComponentParameter(68, "CellTemplate", (RenderFragment<TrashEntry>)(entry => __builder3 =>
            {
                __builder3.OpenElement(69, "div");
                __builder3.AddAttribute(70, "class", "row-actions");
                __builder3.AddAttribute(71, CssScope);

                __builder3.OpenComponent<BbButton>(72);
                __builder3.AddComponentParameter(73, "Variant", ButtonVariant.Outline);
                __builder3.AddComponentParameter(74, "Size", ButtonSize.Small);
                // Disabled follows _busy. An EventCallback bound to this component re-renders it
                // after the handler finishes, which re-enables the buttons and shows the reloaded
                // lists.
                __builder3.AddComponentParameter(75, "Disabled", _busy);
                // The lambda captures this row's entry, so the click acts on exactly the row
                // shown.
                __builder3.AddComponentParameter(76, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RestoreAsync(entry)));
                __builder3.AddAttribute(77, "ChildContent", (RenderFragment)(__builder4 =>
                {
                    __builder4.AddContent(78, (string)L["Trash_Restore"]);
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(79, "\n\n                        ");

                // AuthorizeView renders its child only when the current user meets the policy, so
                // other users see no purge button; the authentication context parameter goes
                // unused.
                __builder3.OpenComponent<AuthorizeView>(80);
                __builder3.AddComponentParameter(81, "Policy", AdministrationPolicy);
                __builder3.AddAttribute(82, "ChildContent", (RenderFragment<AuthenticationState>)(context => __builder4 =>
                {
                    __builder4.OpenComponent<HelpTip>(83);
                    __builder4.AddComponentParameter(84, "Text", (string)L["Trash_PurgeHint"]);
                    __builder4.AddAttribute(85, "ChildContent", (RenderFragment)(__builder5 =>
                    {
                        __builder5.OpenComponent<BbButton>(86);
                        __builder5.AddComponentParameter(87, "Variant", ButtonVariant.Destructive);
                        __builder5.AddComponentParameter(88, "Size", ButtonSize.Small);
                        __builder5.AddComponentParameter(89, "Disabled", _busy);
                        __builder5.AddComponentParameter(90, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PurgeAsync(entry)));
                        __builder5.AddAttribute(91, "ChildContent", (RenderFragment)(__builder6 =>
                        {
                            __builder6.AddContent(92, (string)L["Trash_Purge"]);
                        }));
                        __builder5.CloseComponent();
                    }));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();

                __builder3.CloseElement();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Renders one shooting group: a header with title, asset count, an optional parent badge and
    /// bulk buttons, then one tile per asset with its own restore and purge. Group buttons pass the
    /// whole list and tile buttons a one-element array, both with the group title as label.
    /// </summary>
    private void BuildGroup(RenderTreeBuilder __builder3, TrashedGroup group)
    {
        __builder3.OpenElement(104, "section");
        __builder3.AddAttribute(105, "class", "trash-group");
        __builder3.AddAttribute(106, CssScope);

        __builder3.OpenElement(107, "div");
        __builder3.AddAttribute(108, "class", "trash-group-head");
        __builder3.AddAttribute(109, CssScope);

        __builder3.OpenElement(110, "h3");
        __builder3.AddAttribute(111, "class", "trash-group-title");
        __builder3.AddAttribute(112, CssScope);
        __builder3.AddContent(113, group.Title);
        __builder3.CloseElement();
        __builder3.AddMarkupContent(114, "\n                            ");

        __builder3.OpenComponent<BbBadge>(115);
        __builder3.AddComponentParameter(116, "Variant", BadgeVariant.Secondary);
        __builder3.AddAttribute(117, "ChildContent", (RenderFragment)(__builder4 =>
        {
            __builder4.AddContent(118, (string)L["Trash_AssetsCountFormat", group.Assets.Count]);
        }));
        __builder3.CloseComponent();

        if (group.ShootingInBin)
        {
            __builder3.OpenComponent<BbBadge>(119);
            __builder3.AddComponentParameter(120, "Variant", BadgeVariant.Outline);
            __builder3.AddAttribute(121, "ChildContent", (RenderFragment)(__builder4 =>
            {
                __builder4.AddContent(122, (string)L["Trash_ParentInBin"]);
            }));
            __builder3.CloseComponent();
        }

        __builder3.OpenElement(123, "div");
        __builder3.AddAttribute(124, "class", "row-actions");
        __builder3.AddAttribute(125, CssScope);

        __builder3.OpenComponent<BbButton>(126);
        __builder3.AddComponentParameter(127, "Variant", ButtonVariant.Outline);
        __builder3.AddComponentParameter(128, "Size", ButtonSize.Small);
        __builder3.AddComponentParameter(129, "Disabled", _busy);
        // The aria-label names the group so screen readers can tell the repeated buttons apart.
        __builder3.AddComponentParameter(130, "aria-label", L["Trash_RestoreNamedFormat", group.Title]);
        __builder3.AddComponentParameter(131, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RestoreAssetsAsync(group.Assets, group.Title)));
        __builder3.AddAttribute(132, "ChildContent", (RenderFragment)(__builder4 =>
        {
            __builder4.AddContent(133, (string)L["Trash_RestoreAll"]);
        }));
        __builder3.CloseComponent();
        __builder3.AddMarkupContent(134, "\n\n                                ");

        __builder3.OpenComponent<AuthorizeView>(135);
        __builder3.AddComponentParameter(136, "Policy", AdministrationPolicy);
        __builder3.AddAttribute(137, "ChildContent", (RenderFragment<AuthenticationState>)(context => __builder4 =>
        {
            __builder4.OpenComponent<BbButton>(138);
            __builder4.AddComponentParameter(139, "Variant", ButtonVariant.Destructive);
            __builder4.AddComponentParameter(140, "Size", ButtonSize.Small);
            __builder4.AddComponentParameter(141, "Disabled", _busy);
            __builder4.AddComponentParameter(142, "aria-label", L["Trash_PurgeNamedFormat", group.Title]);
            __builder4.AddComponentParameter(143, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PurgeAssetsAsync(group.Assets, group.Title)));
            __builder4.AddAttribute(144, "ChildContent", (RenderFragment)(__builder5 =>
            {
                __builder5.AddContent(145, (string)L["Trash_PurgeAll"]);
            }));
            __builder4.CloseComponent();
        }));
        __builder3.CloseComponent();

        __builder3.CloseElement();
        __builder3.CloseElement();
        __builder3.AddMarkupContent(146, "\n                        ");

        __builder3.OpenElement(147, "div");
        __builder3.AddAttribute(148, "class", "asset-grid");
        __builder3.AddAttribute(149, CssScope);

        // Each iteration reuses the same sequence numbers and sets no key, so tiles are diffed by
        // position after a reload. The foreach variable is fresh per iteration, so each click
        // lambda captures its own asset.
        foreach (Asset asset in group.Assets)
        {
            string fileName = asset.FileName + asset.FileExtension;

            __builder3.OpenElement(150, "div");
            __builder3.AddAttribute(151, "class", "asset-tile");
            __builder3.AddAttribute(152, CssScope);

            __builder3.OpenElement(153, "div");
            __builder3.AddAttribute(154, "class", "asset-thumb");
            __builder3.AddAttribute(155, CssScope);
            __builder3.OpenElement(156, "img");
            __builder3.AddAttribute(157, "src", ThumbnailOf(asset));
            __builder3.AddAttribute(158, "alt", fileName);
            __builder3.AddAttribute(159, "loading", "lazy");
            __builder3.AddAttribute(160, CssScope);
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(161, "\n                                    ");

            __builder3.OpenElement(162, "div");
            __builder3.AddAttribute(163, "class", "asset-meta");
            __builder3.AddAttribute(164, CssScope);

            __builder3.OpenElement(165, "span");
            __builder3.AddAttribute(166, "class", "asset-name");
            __builder3.AddAttribute(167, "title", fileName);
            __builder3.AddAttribute(168, CssScope);
            __builder3.AddContent(169, fileName);
            __builder3.CloseElement();
            __builder3.AddMarkupContent(170, "\n                                        ");

            __builder3.OpenElement(171, "span");
            __builder3.AddAttribute(172, "class", "asset-sub");
            __builder3.AddAttribute(173, CssScope);
            __builder3.AddContent(174, (string)L["Trash_ColumnDeletedAt"]);
            __builder3.AddContent(175, ": ");
            // A missing TrashedAt shows as the formatted DateTime.MinValue.
            __builder3.AddContent(176, Moment(asset.TrashedAt.GetValueOrDefault()));
            __builder3.CloseElement();
            __builder3.AddMarkupContent(177, "\n                                        ");

            __builder3.OpenElement(178, "div");
            __builder3.AddAttribute(179, "class", "trash-tile-actions");
            __builder3.AddAttribute(180, CssScope);

            __builder3.OpenComponent<BbButton>(181);
            __builder3.AddComponentParameter(182, "Variant", ButtonVariant.Outline);
            __builder3.AddComponentParameter(183, "Size", ButtonSize.Small);
            __builder3.AddComponentParameter(184, "Disabled", _busy);
            __builder3.AddComponentParameter(185, "aria-label", L["Trash_RestoreNamedFormat", fileName]);
            __builder3.AddComponentParameter(186, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RestoreAssetsAsync(new[] { asset }, group.Title)));
            __builder3.AddAttribute(187, "ChildContent", (RenderFragment)(__builder4 =>
            {
                __builder4.AddContent(188, (string)L["Trash_Restore"]);
            }));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(189, "\n                                            ");

            __builder3.OpenComponent<AuthorizeView>(190);
            __builder3.AddComponentParameter(191, "Policy", AdministrationPolicy);
            __builder3.AddAttribute(192, "ChildContent", (RenderFragment<AuthenticationState>)(context => __builder4 =>
            {
                __builder4.OpenComponent<BbButton>(193);
                __builder4.AddComponentParameter(194, "Variant", ButtonVariant.Destructive);
                __builder4.AddComponentParameter(195, "Size", ButtonSize.Small);
                __builder4.AddComponentParameter(196, "Disabled", _busy);
                __builder4.AddComponentParameter(197, "aria-label", L["Trash_PurgeNamedFormat", fileName]);
                __builder4.AddComponentParameter(198, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PurgeAssetsAsync(new[] { asset }, group.Title)));
                __builder4.AddAttribute(199, "ChildContent", (RenderFragment)(__builder5 =>
                {
                    __builder5.AddContent(200, (string)L["Trash_Purge"]);
                }));
                __builder4.CloseComponent();
            }));
            __builder3.CloseComponent();

            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.CloseElement();
        }

        __builder3.CloseElement();
        __builder3.CloseElement();
    }

    /// <summary>
    /// One row for a binned hierarchy item or material; ParentInBin is computed at load time and
    /// not refreshed until the next load.
    /// </summary>
    private sealed record TrashEntry(TrashKind Kind, Guid Id, string Label, DateTime DeletedAt, bool ParentInBin);

    /// <summary>
    /// ShootingId is null for assets without a shooting, and Assets is passed straight to the bulk
    /// restore and purge actions.
    /// </summary>
    private sealed record TrashedGroup(Guid? ShootingId, string Title, IReadOnlyList<Asset> Assets, bool ShootingInBin);

    /// <summary>
    /// The restore and purge switches and KindLabel treat any value not listed explicitly as
    /// Collection.
    /// </summary>
    private enum TrashKind
    {
        Client,
        Project,
        Shooting,
        Collection,
        Material,
    }
}

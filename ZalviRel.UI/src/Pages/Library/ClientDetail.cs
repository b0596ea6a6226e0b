/*
 * Renders the detail page for one client, found by its GUID route value, built by hand on a
 * RenderTreeBuilder. The page shows the client's master data, projects, shootings and a paged
 * asset gallery, plus an upload access card when the portfolio is available. OnInitializedAsync
 * resolves the server base URL once, and OnParametersSetAsync reloads all per-client data whenever
 * Id changes. Edits to the access record go through SaveAccessAsync, which the shared _busy flag
 * guards and which re-reads the record afterwards. Small static RenderFragment helpers compose the
 * cards, badges, help tips and buttons that the render methods nest.
 */
using System.Globalization;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using ZalviRel.Core.Authentication;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Diagnostics;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Collections;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using ZalviRel.UI.Components;
using ZalviRel.UI.Components.Gallery;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Platform;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace ZalviRel.UI.Pages.Library;

[Route("/clients/{Id:guid}")]
public class ClientDetail : ComponentBase
{
    /// <summary>
    /// Serves as both the first asset limit and the step for each load-more; with 1200 matching
    /// assets the limit goes 500, 1000, 1500, and the last page shows 1200.
    /// </summary>
    private const int PageSize = 500;

    [Inject] private IClientRepository Repository { get; set; } = default!;
    [Inject] private IProjectRepository ProjectRepository { get; set; } = default!;
    [Inject] private IShootingRepository ShootingRepository { get; set; } = default!;
    [Inject] private IAssetRepository AssetRepository { get; set; } = default!;
    [Inject] private IUploadRepository UploadRepository { get; set; } = default!;
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private DialogService Dialogs { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private PortfolioAvailability Portfolio { get; set; } = default!;
    [Inject] private IConfiguration Configuration { get; set; } = default!;
    [Inject] private ISettingsRepository SettingsRepository { get; set; } = default!;
    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;

    /// <summary>
    /// Bound from the route; the guid constraint means a non-GUID path never reaches this page.
    /// </summary>
    [Parameter] public Guid Id { get; set; }

    /// <summary>
    /// Null both before the first load finishes and when no client has this Id; _notFound tells the
    /// two apart for rendering.
    /// </summary>
    private Client? _client;
    private IReadOnlyList<Project> _projects = [];
    private IReadOnlyList<Shooting> _shootings = [];
    private IReadOnlyList<Asset> _assets = [];
    /// <summary>
    /// Grows by PageSize on each load-more and is reset on every parameter change, so a new client
    /// starts at the first page.
    /// </summary>
    private int _assetLimit = PageSize;
    private bool _notFound;
    /// <summary>
    /// Null means the client has no access record; a record whose AccessCode is null means the code
    /// was revoked but the record remains.
    /// </summary>
    private UploadAccess? _access;
    /// <summary>
    /// Disables the access buttons and date box while a write runs, and makes SaveAccessAsync drop
    /// a second edit that arrives meanwhile.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Equals _assets.Count when the last query came back short; otherwise holds the separate
    /// filtered count.
    /// </summary>
    private int _assetTotal;
    private string? _serverBaseUrl;

    // The absolute upload link — the configured server URL wins, with the page
    // base as a fallback when nothing is published yet.
    private string UploadLink =>
        _access?.AccessCode is { } code
            ? (ServerConnectionDefaults.TryBuildUri(_serverBaseUrl, "u/" + code)
               ?? ServerConnectionDefaults.TryBuildUri(Navigation.BaseUri, "u/" + code))?.AbsoluteUri
              ?? string.Empty
            : string.Empty;

    /// <summary>
    /// False whenever the last page was short, because LoadAssetsAsync then sets the total to the
    /// shown count.
    /// </summary>
    private bool HasMoreAssets => _assetTotal > _assets.Count;

    /// <summary>
    /// Only read while _client is loaded, since the render paths that use it sit inside the
    /// non-null branch.
    /// </summary>
    private string ClientTypeText => _client!.Commercial ? L["Clients_TypeCommercial"] : L["Clients_TypePrivate"];

    private string ClientStateText => _client!.Active ? L["Clients_StatusActive"] : L["Clients_StatusInactive"];

    // The access code's expiry date, edited as a "yyyy-MM-dd" date box (empty =
    // never).
    private DateTime? ExpiryDate
    {
        // The binder below also reads this value as the current value of the date box.
        get => AccessCodes.NamedExpiryDate(_access?.AccessCodeExpiresAt);
        // The bound date box awaits SetExpiryAsync directly. Assigning here starts the save without
        // awaiting it, so the setter returns at once, and the stored expiry shows after
        // SaveAccessAsync re-reads the record.
        set => _ = SetExpiryAsync(value);
    }

    protected override async Task OnInitializedAsync()
    {
        // A non-blank configuration value wins; the stored setting is queried only when the key is
        // missing or whitespace.
        _serverBaseUrl = Configuration["Server:BaseUrl"];
        _serverBaseUrl = string.IsNullOrWhiteSpace(_serverBaseUrl)
            ? await SettingsRepository.GetValueAsync("ServerBaseUrl")
            : _serverBaseUrl;
    }

    protected override async Task OnParametersSetAsync()
    {
        // Reset before loading so that switching clients does not carry the earlier client's
        // expanded limit.
        _assetLimit = PageSize;
        _client = await Repository.GetByIdAsync(Id);
        _notFound = _client is null;
        // Clears every list and the access record so data from the previously shown client is not
        // rendered under the not-found message.
        if (_client is null)
        {
            (_projects, _shootings, _assets) = ([], [], []);
            _assetTotal = 0;
            _access = null;
            return;
        }

        // Projects, shootings and assets load concurrently; LoadAssetsAsync writes _assets and
        // _assetTotal itself, so only the first two results are assigned here.
        var projectsTask = ProjectRepository.GetAllAsync();
        var shootingsTask = ShootingRepository.QueryAsync(Id);
        await Task.WhenAll(projectsTask, shootingsTask, LoadAssetsAsync());
        // All projects are fetched and filtered here by ClientId, not in the query.
        _projects = (await projectsTask).Where(project => project.ClientId == Id).ToList();
        _shootings = await shootingsTask;
        // Loaded after the other three finish rather than alongside them.
        _access = await UploadRepository.GetAccessByClientAsync(Id);
    }

    private async Task LoadAssetsAsync()
    {
        // Trashed assets are excluded both here and in the count, so the two numbers stay
        // comparable. With a limit of 500, 320 rows give a total of 320 without a count query,
        // while 500 rows trigger CountAsync.
        _assets = await AssetRepository
            .QueryAsync(new AssetQuery { ClientId = Id, ExcludeTrashed = true, Limit = _assetLimit });
        // The count is the filtered total only while the page is full; a short
        // page means it equals what is already shown, so the second query is
        // skipped on the common small-gallery path.
        _assetTotal = _assets.Count < _assetLimit
            ? _assets.Count
            : await AssetRepository.CountAsync(new AssetQuery { ClientId = Id, ExcludeTrashed = true });
    }

    /// <summary>
    /// Re-queries the whole list with the larger limit instead of appending a page, so _assets is
    /// replaced wholesale.
    /// </summary>
    private Task LoadMoreAssetsAsync()
    {
        _assetLimit += PageSize;
        return LoadAssetsAsync();
    }

    /// <summary>
    /// Does not check _busy on entry; the create button is disabled while busy. The new record is
    /// kept as built and is not re-read, unlike in SaveAccessAsync.
    /// </summary>
    private async Task CreateAccessAsync()
    {
        _busy = true;
        try
        {
            var access = new UploadAccess { ClientId = Id, AccessCode = AccessCodes.New() };
            await UploadRepository.AddAccessAsync(access);
            _access = access;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// A fresh code also clears any expiry, so it starts out never expiring.
    /// </summary>
    private Task RegenerateCodeAsync() => SaveAccessAsync(access =>
    {
        access.AccessCode = AccessCodes.New();
        access.AccessCodeExpiresAt = null;
    });

    /// <summary>
    /// Keeps the record but removes the code; RenderAccess then shows the revoked hint and hides
    /// the expiry box and the revoke button.
    /// </summary>
    private Task RevokeCodeAsync() => SaveAccessAsync(access =>
    {
        access.AccessCode = null;
        access.AccessCodeExpiresAt = null;
    });

    /// <summary>
    /// A null date clears the expiry; otherwise AccessCodes.ExpiryInstantUtc turns the chosen day
    /// into the stored instant.
    /// </summary>
    private Task SetExpiryAsync(DateTime? date) => SaveAccessAsync(
        access => access.AccessCodeExpiresAt = date is { } day
            ? AccessCodes.ExpiryInstantUtc(day)
            : null);

    /// <summary>
    /// Mutates _access in place, persists it, then replaces it with the stored record. It returns
    /// silently when there is no record or another write is running. If the update throws, the
    /// change stays applied in memory and the exception propagates after _busy is cleared.
    /// </summary>
    private async Task SaveAccessAsync(Action<UploadAccess> change)
    {
        if (_access is null || _busy)
            return;

        _busy = true;
        try
        {
            change(_access);
            await UploadRepository.UpdateAccessAsync(_access);
            _access = await UploadRepository.GetAccessByClientAsync(Id);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Asks for destructive confirmation first; cancelling leaves the record untouched.
    /// </summary>
    private async Task DeleteAccessAsync()
    {
        if (_access is null)
            return;

        var confirm = await Dialogs.ConfirmAsync(
            L["Uploads_DeleteAccessTitle"],
            L["Uploads_DeleteAccessConfirm"],
            new ConfirmDialogOptions { Destructive = true, ConfirmText = L["Uploads_DeleteAccess"], CancelText = L["Action_Cancel"] });
        if (!confirm.Confirmed)
            return;

        await UploadRepository.DeleteAccessAsync(_access.Id);
        // Cleared locally after the delete, so the card falls back to the create-access state.
        _access = null;
    }

    /// <summary>
    /// Only a JSException, such as the browser refusing clipboard access, becomes an error toast;
    /// other exceptions propagate.
    /// </summary>
    private async Task CopyLinkAsync()
    {
        try
        {
            // Copies UploadLink, which is an empty string when neither base URL yields a valid
            // URI.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", UploadLink);
            Toasts.Success(L["Uploads_LinkCopied"], L["Uploads_AccessTitle"]);
        }
        catch (JSException)
        {
            Toasts.Error(L["Uploads_LinkCopyFailed"], L["Uploads_AccessTitle"]);
        }
    }

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can diff; each helper
    /// fragment has its own sequence scope and starts again at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // Falls back to the clients nav label while the client is still loading or was not found.
        builder.AddAttribute(1, "ChildContent", Text(L["PageTitle_Format", _client?.Name ?? L["Nav_Clients"].Value].Value));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "admin-page detail-page");

        builder.OpenElement(4, "a");
        builder.AddAttribute(5, "class", "detail-back");
        builder.AddAttribute(6, "href", "clients");
        builder.OpenComponent<LucideIcon>(7);
        builder.AddComponentParameter(8, "Name", "arrow-left");
        builder.AddComponentParameter(9, "Size", 14);
        builder.CloseComponent();
        builder.AddMarkupContent(10, " ");
        builder.AddContent(11, L["Detail_BackToClients"].Value);
        builder.CloseElement();

        // Three states: not found, loaded, and still loading, which renders only the back link.
        if (_notFound)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "grid-empty");
            builder.AddContent(14, L["Client_NotFound"].Value);
            builder.CloseElement();
        }
        else if (_client is not null)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "page-header");
            builder.OpenElement(17, "h1");
            builder.AddContent(18, _client.Name);
            builder.CloseElement();
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "row-actions");
            builder.AddContent(21, Badge(_client.Commercial ? BadgeVariant.Default : BadgeVariant.Secondary, ClientTypeText));
            builder.AddContent(22, Badge(_client.Active ? BadgeVariant.Default : BadgeVariant.Secondary, ClientStateText));
            builder.CloseElement();
            builder.CloseElement();

            builder.AddContent(23, Card(TitleOf(L["Detail_MasterData"]), RenderMasterData));

            // The access card exists only when the portfolio is available; the other cards always
            // render for a loaded client.
            if (Portfolio.IsAvailable)
                builder.AddContent(24, Card(TitleOf(L["Uploads_AccessTitle"]), RenderAccess));

            builder.AddContent(25, Card(TitleOf(L["Nav_Projects"]), RenderProjects));
            builder.AddContent(26, Card(TitleOf(L["Nav_Shootings"]), RenderShootings));
            // The assets card gets a custom header with a count badge; with 1000 shown of 1200 it
            // uses the count-of-total text, and with everything shown it uses the plain count.
            builder.AddContent(27, Card(
                header =>
                {
                    header.AddContent(0, TitleOf(L["Nav_Assets"]));
                    header.AddContent(1, Badge(
                        BadgeVariant.Secondary,
                        HasMoreAssets
                            ? L["Assets_CountOfTotalFormat", _assets.Count, _assetTotal]
                            : L["Assets_CountFormat", _assets.Count]));
                },
                RenderAssets,
                "detail-card-header"));
        }

        builder.CloseElement();
    }

    private void RenderMasterData(RenderTreeBuilder builder)
    {
        // Values may be null, which AddContent renders as nothing.
        var client = _client!;
        (string Term, string? Value)[] rows =
        [
            (L["Field_Name"], client.Name),
            (L["Clients_ColumnType"], ClientTypeText),
            (L["Field_State"], ClientStateText),
            (L["Field_Created"], client.Created.ToLocalTime().ToString("g")),
            (L["Field_Modified"], client.LastModified.ToLocalTime().ToString("g")),
        ];

        builder.OpenElement(0, "dl");
        builder.AddAttribute(1, "class", "detail-grid");
        // The same sequence numbers are reused on each loop pass, which the renderer accepts for
        // repeated siblings.
        foreach (var (term, value) in rows)
        {
            builder.OpenElement(2, "dt");
            builder.AddContent(3, term);
            builder.CloseElement();
            builder.OpenElement(4, "dd");
            builder.AddContent(5, value);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderAccess(RenderTreeBuilder builder)
    {
        // No record yet: a hint and the create button, which is disabled while a write runs.
        if (_access is null)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "form-hint");
            builder.AddContent(2, L["Uploads_AccessNone"].Value);
            builder.CloseElement();
            builder.AddContent(3, OutlineButton(CreateAccessAsync, L["Uploads_CreateAccess"], _busy));
            return;
        }

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "form-field");
        builder.OpenComponent<BbLabel>(6);
        builder.AddAttribute(7, "ChildContent", Text(L["Uploads_Link"]));
        builder.CloseComponent();
        // With a live code the card shows the formatted code, a copy button and the full link; a
        // revoked code shows only the revoked hint.
        if (_access.AccessCode is { } code)
        {
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "flex items-center gap-2");
            builder.OpenElement(10, "span");
            builder.AddContent(11, AccessCodes.Format(code));
            builder.CloseElement();
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "class", "icon-button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "title", L["Action_Copy"].Value);
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyLinkAsync));
            builder.OpenComponent<LucideIcon>(17);
            builder.AddComponentParameter(18, "Name", "copy");
            builder.AddComponentParameter(19, "Size", 16);
            builder.AddComponentParameter(20, "AriaLabel", L["Action_Copy"].Value);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(21, "p");
            builder.AddAttribute(22, "class", "form-hint");
            builder.AddContent(23, UploadLink);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, "class", "form-hint");
            builder.AddContent(26, L["Uploads_CodeRevoked"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Expiry can only be set on a live code.
        if (_access.AccessCode is not null)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "form-field");
            builder.OpenComponent<BbLabel>(29);
            builder.AddComponentParameter(30, "For", "upload-code-expiry");
            builder.AddAttribute(31, "ChildContent", Text(L["Uploads_CodeExpiry"]));
            builder.CloseComponent();
            builder.OpenElement(32, "input");
            builder.AddAttribute(33, "id", "upload-code-expiry");
            builder.AddAttribute(34, "type", "date");
            builder.AddAttribute(35, "disabled", _busy);
            // Formatted invariantly as yyyy-MM-dd, the format an HTML date input exchanges.
            builder.AddAttribute(36, "value", BindConverter.FormatValue(ExpiryDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            // The binder parses the same format and calls SetExpiryAsync; SetUpdatesAttributeName
            // marks value as changed by the browser so the renderer keeps them in step.
            builder.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(
                this, (DateTime? value) => SetExpiryAsync(value), ExpiryDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(38, "p");
            builder.AddAttribute(39, "class", "form-hint");
            builder.AddContent(40, L["Uploads_CodeExpiryHint"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "flex items-center gap-2");
        // Regenerate and delete always show; revoke only while a code exists. All three share the
        // _busy disabled state.
        builder.AddContent(43, WithHelp(L["Uploads_GenerateCodeHint"], OutlineButton(RegenerateCodeAsync, L["Uploads_GenerateCode"], _busy)));
        if (_access.AccessCode is not null)
            builder.AddContent(44, WithHelp(L["Uploads_RevokeCodeHint"], OutlineButton(RevokeCodeAsync, L["Uploads_RevokeCode"], _busy)));
        builder.AddContent(45, WithHelp(L["Uploads_DeleteAccessHint"], OutlineButton(DeleteAccessAsync, L["Uploads_DeleteAccess"], _busy)));
        builder.CloseElement();
    }

    private void RenderProjects(RenderTreeBuilder builder)
    {
        // An empty list shows the shared empty text instead of an empty ul.
        if (_projects.Count == 0)
        {
            RenderEmpty(builder);
            return;
        }

        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "detail-list");
        foreach (var project in _projects)
        {
            builder.OpenElement(2, "li");
            builder.OpenElement(3, "a");
            builder.AddAttribute(4, "class", "grid-link");
            builder.AddAttribute(5, "href", $"projects/{project.Id}");
            builder.AddContent(6, project.Title);
            builder.CloseElement();
            builder.AddMarkupContent(7, " ");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "asset-sub");
            // Project creation dates appear as local short dates.
            builder.AddContent(10, project.Created.ToLocalTime().ToString("d"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderShootings(RenderTreeBuilder builder)
    {
        if (_shootings.Count == 0)
        {
            RenderEmpty(builder);
            return;
        }

        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "detail-list");
        foreach (var shooting in _shootings)
        {
            builder.OpenElement(2, "li");
            builder.OpenElement(3, "a");
            builder.AddAttribute(4, "class", "grid-link");
            builder.AddAttribute(5, "href", $"shootings/{shooting.Id}");
            builder.AddContent(6, shooting.Title);
            builder.CloseElement();
            builder.AddMarkupContent(7, " ");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "asset-sub");
            // The production date is optional; a dash stands in when it is missing.
            builder.AddContent(10, shooting.ProductionDate?.ToString("d") ?? "—");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderAssets(RenderTreeBuilder builder)
    {
        // The gallery receives the current list and shows its own empty text when the list has no
        // items.
        builder.OpenComponent<AssetGallery>(0);
        builder.AddComponentParameter(1, "Items", _assets);
        builder.AddComponentParameter(2, "EmptyText", L["Detail_NoAssets"].Value);
        builder.CloseComponent();

        if (HasMoreAssets)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "flex justify-center mt-4");
            // The label counts what the next page adds: with 1200 in total and 1000 shown it
            // offers 200. Passing null never disables this button.
            builder.AddContent(5, OutlineButton(
                LoadMoreAssetsAsync,
                L["Assets_LoadMoreFormat", Math.Min(PageSize, _assetTotal - _assets.Count)],
                disabled: null));
            builder.CloseElement();
        }
    }

    private void RenderEmpty(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "grid-empty");
        builder.AddContent(2, L["Grid_Empty"].Value);
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps a string as a fragment so it can be passed as ChildContent.
    /// </summary>
    private static RenderFragment Text(string? text) => builder => builder.AddContent(0, text);

    private static RenderFragment TitleOf(string text) => builder =>
    {
        builder.OpenComponent<BbCardTitle>(0);
        builder.AddAttribute(1, "ChildContent", Text(text));
        builder.CloseComponent();
    };

    private static RenderFragment Badge(BadgeVariant variant, string text) => builder =>
    {
        builder.OpenComponent<BbBadge>(0);
        builder.AddComponentParameter(1, "Variant", variant);
        builder.AddAttribute(2, "ChildContent", Text(text));
        builder.CloseComponent();
    };

    /// <summary>
    /// headerClass is passed only when given, so BbCardHeader keeps its own default otherwise.
    /// </summary>
    private static RenderFragment Card(RenderFragment header, RenderFragment content, string? headerClass = null) => builder =>
    {
        builder.OpenComponent<BbCard>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<BbCardHeader>(2);
            if (headerClass is not null)
                card.AddComponentParameter(3, "Class", headerClass);
            card.AddAttribute(4, "ChildContent", header);
            card.CloseComponent();
            card.OpenComponent<BbCardContent>(5);
            card.AddAttribute(6, "ChildContent", content);
            card.CloseComponent();
        }));
        builder.CloseComponent();
    };

    private static RenderFragment WithHelp(string hint, RenderFragment content) => builder =>
    {
        builder.OpenComponent<HelpTip>(0);
        builder.AddComponentParameter(1, "Text", hint);
        builder.AddAttribute(2, "ChildContent", content);
        builder.CloseComponent();
    };

    /// <summary>
    /// An instance method because the EventCallback takes this component as its receiver, which
    /// re-renders the page after the handler finishes. A null disabled leaves the Disabled
    /// parameter unset.
    /// </summary>
    private RenderFragment OutlineButton(Func<Task> onClick, string text, bool? disabled) => builder =>
    {
        builder.OpenComponent<BbButton>(0);
        builder.AddComponentParameter(1, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        if (disabled is { } isDisabled)
            builder.AddComponentParameter(3, "Disabled", isDisabled);
        builder.AddAttribute(4, "ChildContent", Text(text));
        builder.CloseComponent();
    };
}

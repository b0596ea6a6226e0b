/*
 * Lists recent browser uploads grouped by client and lets the user adopt recognised media into one
 * of that client's shoots or discard single uploads. On start, if the portfolio is available, the
 * page subscribes to catalog change events and loads the data. Upload-area changes reload the
 * groups, and a discard reloads them directly. Adoption only queues work with an optionally
 * registered service, so the refresh arrives later through the same change event. The markup is
 * built by hand in BuildRenderTree, which reads the shared group list and the loading and busy
 * flags.
 */
using BlazorBlueprint.Components;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Assets;
using ZalviRel.Core.Models.Collections;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Storage;
using ZalviRel.UI.Components;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Hosting;
using ZalviRel.UI.Services.Platform;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages.Import;

/// <summary>
/// The upload inbox — the observable record of recent browser uploads.
/// It lists what actually arrived, grouped by client, so a connection
/// dropped mid-upload shows up here rather than vanishing. Recognised
/// media can then be adopted (via <see cref="IUploadAdoption"/>) into a
/// shoot of that client, and any entry can be discarded.
/// </summary>
[Route("/inbox")]
public class Inbox : ComponentBase, IDisposable
{
    [Inject] private IUploadRepository Repository { get; set; } = null!;
    [Inject] private IClientRepository Clients { get; set; } = null!;
    [Inject] private IThumbnailUrlProvider ThumbnailUrls { get; set; } = null!;
    [Inject] private ICatalogNotifier Notifier { get; set; } = null!;
    [Inject] private DialogService Dialogs { get; set; } = null!;
    [Inject] private IShootingRepository Shootings { get; set; } = null!;
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
    [Inject] private PortfolioAvailability Portfolio { get; set; } = null!;

    /// <summary>
    /// Cleared and refilled in place by LoadAsync, sorted by client name, and read by every render
    /// pass.
    /// </summary>
    private readonly List<ClientGroup> _groups = [];
    /// <summary>
    /// Starts true so the loading indicator shows until the first load finishes. Later reloads
    /// never set it back, so the old list stays visible while a reload runs.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// While set, the shoot picker and every Adopt and Discard button render disabled.
    /// </summary>
    private bool _busy;

    protected override async Task OnInitializedAsync()
    {
        // With no portfolio the page neither subscribes nor loads, and the render shows the
        // unavailable message because that check comes before the loading check.
        if (!Portfolio.IsAvailable)
        {
            return;
        }

        // Subscribed before the first load, so a change raised while loading still leads to a
        // reload. Dispose removes the handler again.
        Notifier.Changed += OnCatalogChanged;
        await LoadAsync();
    }

    /// <summary>
    /// Reads all uploads and all clients, then runs one shoot query per distinct client id. Ten
    /// clients with uploads therefore means ten shoot queries.
    /// </summary>
    private async Task LoadAsync()
    {
        var items = await Repository.GetItemsAsync();
        var clients = await Clients.GetAllAsync();
        // ToDictionary throws if two clients share an Id. Client ids in uploads that match no
        // client fall back to an empty name below.
        var names = clients.ToDictionary(client => client.Id, client => client.Name);

        _groups.Clear();
        foreach (var group in items.GroupBy(item => item.ClientId))
        {
            var matching = await Shootings.QueryAsync(clientId: group.Key);
            _groups.Add(new ClientGroup(
                group.Key,
                names.TryGetValue(group.Key, out var name) ? name : string.Empty,
                group.ToList(),
                matching.ToList())
            {
                // Pre-select the first shoot; an empty list leaves
                // nothing to pick from.
                TargetShootingId = matching.Count > 0 ? matching[0].Id : Guid.Empty,
            });
        }

        // Culture-aware, case-insensitive ordering. Groups with an empty name, such as uploads
        // from an unknown client, sort ahead of named ones.
        _groups.Sort((left, right) => StringComparer.CurrentCultureIgnoreCase.Compare(
            left.ClientName,
            right.ClientName));
        _loading = false;
    }

    private async Task AdoptAsync(ClientGroup group)
    {
        // GetService returns null when no adoption service is registered, so adoption degrades to
        // an error toast instead of failing page construction through injection.
        if (Services.GetService<IUploadAdoption>() is not IUploadAdoption adoption)
        {
            Toasts.Error(L["Inbox_AdoptUnavailable"], L["Nav_Inbox"]);
            return;
        }

        // Only uploads recognised as media can be adopted into a shoot;
        // the rest stay in the inbox.
        var ids = group.Items
            .Where(item => item.MediaType is not null)
            .Select(item => item.Id)
            .ToList();
        // The picker and Adopt button only render when the group has adoptable items and at least
        // one shoot, and LoadAsync pre-selects the first shoot. This guard catches the remaining
        // cases quietly.
        if (ids.Count == 0 || group.TargetShootingId == Guid.Empty)
        {
            return;
        }

        _busy = true;
        try
        {
            // Only queues the ids with the chosen shoot. The toast reports the count queued, not
            // the count adopted.
            adoption.Enqueue(ids, group.TargetShootingId);
            Toasts.Success(L["Inbox_AdoptStarted", ids.Count], L["Nav_Inbox"]);
        }
        finally
        {
            _busy = false;
        }
        // The list refreshes off the notifier's Uploads change; no
        // LoadAsync needed here.
    }

    private async Task DiscardAsync(UploadItem item)
    {
        // Nothing is deleted unless the user confirms the destructive dialog, whose title names
        // the file.
        var confirmed = await Dialogs.ConfirmAsync(
            L["Inbox_DiscardTitle", item.FileName],
            L["Inbox_DiscardConfirm"],
            new ConfirmDialogOptions
            {
                Destructive = true,
                ConfirmText = L["Inbox_Discard"],
                CancelText = L["Action_Cancel"],
            });
        if (!confirmed.Confirmed)
        {
            return;
        }

        _busy = true;
        try
        {
            await Repository.DeleteItemAsync(item.Id);
            // Reloads directly rather than waiting for a notifier event, so the discarded entry
            // disappears even if no Uploads change is raised.
            await LoadAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Raised by the notifier, possibly off the renderer's context, so the reload and re-render are
    /// marshalled through InvokeAsync. Changes to any area other than the uploads leave the
    /// list untouched.
    /// </summary>
    private async void OnCatalogChanged(CatalogArea area)
    {
        if (area != CatalogArea.Uploads)
        {
            return;
        }

        try
        {
            await InvokeAsync(async () =>
            {
                await LoadAsync();
                StateHasChanged();
            });
        }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        // Removing a handler that was never added, as when the portfolio was unavailable, is a
        // no-op in C#.
        Notifier.Changed -= OnCatalogChanged;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Picks the largest unit the value reaches and keeps at most one decimal. For example,
    /// 1,572,864 bytes is at least 1,048,576 and gives "1.5 MB", 1,500 bytes gives "1.5 KB", and
    /// 512 stays "512 B".
    /// </summary>
    private static string Format(long bytes) => bytes switch
    {
        >= 1_048_576 * 1024L => $"{bytes / (1_048_576.0 * 1024):0.#} GB",
        >= 1_048_576 => $"{bytes / 1_048_576.0:0.#} MB",
        >= 1024 => $"{bytes / 1024.0:0.#} KB",
        _ => $"{bytes} B",
    };

    /// <summary>
    /// Sequence numbers are fixed literals tied to each source position, because Blazor's diff
    /// matches frames by them across renders. Keep them constant and increasing when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(2, L["PageTitle_Format", L["Nav_Inbox"].Value].Value)));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "admin-page");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "page-header");
        builder.OpenElement(8, "h1");
        builder.AddContent(9, L["Nav_Inbox"].Value);
        builder.CloseElement();
        builder.CloseElement();

        // Branches are exclusive and checked in order: unavailable, then loading, then empty, then
        // one card per client group.
        if (!Portfolio.IsAvailable)
        {
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "class", "form-hint");
            builder.AddContent(12, L["Portfolio_Unavailable"].Value);
            builder.CloseElement();
        }
        else if (_loading)
        {
            builder.OpenComponent<LoadingIndicator>(13);
            builder.CloseComponent();
        }
        else if (_groups.Count == 0)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "grid-empty");
            builder.AddContent(16, L["Inbox_Empty"].Value);
            builder.CloseElement();
        }
        else
        {
            foreach (var group in _groups)
            {
                builder.OpenComponent<BbCard>(17);
                // The lambda captures the loop's group, so each card renders its own client even
                // though RenderGroup runs later.
                builder.AddAttribute(18, "ChildContent", (RenderFragment)(card => RenderGroup(card, group)));
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
    }

    private void RenderGroup(RenderTreeBuilder builder, ClientGroup group)
    {
        builder.OpenComponent<BbCardHeader>(19);
        builder.AddComponentParameter(20, "Class", "detail-card-header");
        builder.AddAttribute(21, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<BbCardTitle>(22);
            header.AddAttribute(23, "ChildContent", (RenderFragment)(title => title.AddContent(24, group.ClientName)));
            header.CloseComponent();

            header.OpenComponent<BbBadge>(26);
            header.AddComponentParameter(27, "Variant", BadgeVariant.Secondary);
            // The badge counts every upload in the group, including incomplete uploads and
            // attachments, not just adoptable ones.
            header.AddAttribute(28, "ChildContent", (RenderFragment)(badge => badge.AddContent(29, group.Items.Count)));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<BbCardContent>(31);
        builder.AddAttribute(32, "ChildContent", (RenderFragment)(content => RenderGroupContent(content, group)));
        builder.CloseComponent();
    }

    private void RenderGroupContent(RenderTreeBuilder builder, ClientGroup group)
    {
        // The picker and Adopt button need at least one recognised upload and at least one shoot
        // to target. Without shoots there is nothing to select.
        if (group.Adoptable > 0 && group.Shootings.Count > 0)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "flex items-center gap-2");

            builder.OpenElement(35, "select");
            builder.AddAttribute(36, "disabled", _busy);
            builder.AddAttribute(37, "value", BindConverter.FormatValue(group.TargetShootingId));
            // CreateBinder parses the selected option's string back into a Guid and writes it into
            // the group's TargetShootingId. Together with SetUpdatesAttributeName this forms a
            // two-way binding like @bind.
            builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder<Guid>(
                this,
                value => group.TargetShootingId = value,
                group.TargetShootingId));
            // Tells the renderer that the browser changes "value" itself, so diffing treats the
            // bound value as current and does not fight user selection.
            builder.SetUpdatesAttributeName("value");
            foreach (var shooting in group.Shootings)
            {
                builder.OpenElement(39, "option");
                builder.AddAttribute(40, "value", shooting.Id);
                builder.AddContent(41, shooting.Title);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenComponent<BbButton>(43);
            builder.AddComponentParameter(44, "Variant", ButtonVariant.Outline);
            // Adopt acts on the group's current TargetShootingId at click time, not the value at
            // render time.
            builder.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AdoptAsync(group)));
            builder.AddComponentParameter(46, "Disabled", _busy);
            builder.AddAttribute(47, "ChildContent", (RenderFragment)(label =>
                label.AddContent(48, L["Inbox_Adopt", group.Adoptable].Value)));
            builder.CloseComponent();

            builder.CloseElement();

            builder.OpenElement(50, "p");
            builder.AddAttribute(51, "class", "form-hint");
            builder.AddContent(52, L["Inbox_AdoptHint"].Value);
            builder.CloseElement();
        }

        builder.OpenElement(53, "ul");
        builder.AddAttribute(54, "class", "detail-list");
        foreach (var item in group.Items)
        {
            RenderItem(builder, item);
        }
        builder.CloseElement();
    }

    private void RenderItem(RenderTreeBuilder builder, UploadItem item)
    {
        builder.OpenElement(55, "li");

        // Thumbnails are requested for recognised media except audio. Attachments and audio get no
        // image.
        if (item.MediaType is { } mediaType && mediaType != AssetMediaType.Audio)
        {
            builder.OpenElement(56, "img");
            builder.AddAttribute(57, "class", "inbox-thumb");
            builder.AddAttribute(58, "loading", "lazy");
            builder.AddAttribute(59, "alt");
            // The "N" format gives the id as 32 hex digits without hyphens, which is the key
            // passed to the thumbnail provider.
            builder.AddAttribute(60, "src", ThumbnailUrls.GetThumbnailUrl(item.Id.ToString("N")));
            builder.CloseElement();
        }

        builder.OpenElement(61, "span");
        builder.AddAttribute(62, "class", "grid-link");
        builder.AddContent(63, item.FileName);
        builder.CloseElement();

        builder.OpenElement(65, "span");
        builder.AddAttribute(66, "class", "asset-sub");
        builder.AddContent(67, Format(item.SizeBytes));
        builder.CloseElement();

        // A missing ReceivedAt marks an upload that never completed. It gets an Incomplete badge
        // instead of a local timestamp in the short "g" pattern.
        if (item.ReceivedAt is { } receivedAt)
        {
            builder.OpenElement(68, "span");
            builder.AddAttribute(69, "class", "asset-sub");
            builder.AddContent(70, receivedAt.ToLocalTime().ToString("g"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<BbBadge>(71);
            builder.AddComponentParameter(72, "Variant", BadgeVariant.Secondary);
            builder.AddAttribute(73, "ChildContent", (RenderFragment)(badge =>
                badge.AddContent(74, L["Inbox_Incomplete"].Value)));
            builder.CloseComponent();
        }

        if (item.MediaType is null)
        {
            builder.OpenComponent<BbBadge>(75);
            builder.AddComponentParameter(76, "Variant", BadgeVariant.Secondary);
            builder.AddAttribute(77, "ChildContent", (RenderFragment)(badge =>
                badge.AddContent(78, L["Inbox_Attachment"].Value)));
            builder.CloseComponent();
        }

        // Download is offered only for unrecognised files that finished arriving, so partial
        // attachments cannot be fetched.
        if (item.MediaType is null && item.ReceivedAt is not null)
        {
            builder.OpenComponent<BbButton>(79);
            builder.AddComponentParameter(80, "Variant", ButtonVariant.Outline);
            builder.AddComponentParameter(81, "Href", $"inbox/{item.Id}/download");
            builder.AddComponentParameter(82, "Target", "_blank");
            builder.AddAttribute(83, "ChildContent", (RenderFragment)(label =>
                label.AddContent(84, L["Inbox_Download"].Value)));
            builder.CloseComponent();
        }

        // Discard is offered for every entry, whether it is media, an attachment or incomplete,
        // and the hint explains it.
        builder.OpenComponent<HelpTip>(85);
        builder.AddComponentParameter(86, "Text", L["Inbox_DiscardHint"].Value);
        builder.AddAttribute(87, "ChildContent", (RenderFragment)(tip =>
        {
            tip.OpenComponent<BbButton>(88);
            tip.AddComponentParameter(89, "Variant", ButtonVariant.Outline);
            tip.AddComponentParameter(90, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DiscardAsync(item)));
            tip.AddComponentParameter(91, "Disabled", _busy);
            tip.AddAttribute(92, "ChildContent", (RenderFragment)(label =>
                label.AddContent(93, L["Inbox_Discard"].Value)));
            tip.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// The uploads of one client, plus the shoots they can be adopted
    /// into. <see cref="TargetShootingId"/> is bound two-way by the shoot
    /// picker and is therefore settable.
    /// </summary>
    private sealed record ClientGroup(
        Guid ClientId,
        string ClientName,
        List<UploadItem> Items,
        List<Shooting> Shootings)
    {
        /// <summary>
        /// Defaults to Guid.Empty when the client has no shoots, and AdoptAsync treats that value
        /// as "no target chosen".
        /// </summary>
        public Guid TargetShootingId { get; set; }

        /// <summary>How many of these uploads are recognised media
        /// that can be adopted.</summary>
        public int Adoptable => Items.Count(item => item.MediaType is not null);
    }
}

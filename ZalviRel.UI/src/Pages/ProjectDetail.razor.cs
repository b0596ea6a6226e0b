/*
 * A routed Blazor page that loads one project by the route Id together with its shootings and
 * assets, and builds its markup by hand in BuildRenderTree rather than from Razor markup.
 * OnParametersSetAsync fills the shared fields _project, _shootings, _assets and _notFound, and
 * the render helpers only read them. A draft Shooting held in _newShooting switches the shootings
 * card from list mode to an inline form. Saving persists the draft, clears it, reloads the
 * shootings and then refreshes the sidebar counts. Each render helper opens its own region, so its
 * internal sequence numbers restart at 0 and never clash with the caller's numbers.
 */
using System.Linq.Expressions;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Models;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Components;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages;

/// <summary>
/// Displays a single project's master data plus the shootings and assets that belong to it.
/// Shootings can be created inline on this page.
/// </summary>
[Route("/projects/{Id:guid}")]
public class ProjectDetail : ComponentBase
{
    /// <summary>
    /// Bound from the guid-constrained route; when Blazor reuses this instance for a different Id,
    /// OnParametersSetAsync runs again and reloads everything.
    /// </summary>
    [Parameter]
    public Guid Id { get; set; }

    [Inject]
    private IProjectRepository Repository { get; set; } = null!;

    [Inject]
    private IShootingRepository ShootingRepository { get; set; } = null!;

    [Inject]
    private IAssetRepository AssetRepository { get; set; } = null!;

    [Inject]
    private IClientRepository ClientRepository { get; set; } = null!;

    [Inject]
    private SidebarCounts SidebarCounts { get; set; } = null!;

    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// Null both before the first load finishes and when the Id matches no project; _notFound tells
    /// these apart, so while loading neither the not-found text nor the cards render.
    /// </summary>
    private Project? _project;
    /// <summary>
    /// Starts empty so the render helpers can read Count before the first load completes.
    /// </summary>
    private IReadOnlyList<Shooting> _shootings = Array.Empty<Shooting>();
    private IReadOnlyList<Asset> _assets = Array.Empty<Asset>();
    private bool _notFound;

    /// <summary>Un-persisted draft of a shooting created from this page.</summary>
    private Shooting? _newShooting;
    /// <summary>
    /// Empty until BeginCreateShootingAsync fills it when the form opens.
    /// </summary>
    private IReadOnlyList<BlazorBlueprint.Primitives.SelectOption<Guid?>> _newShootingClientOptions =
        Array.Empty<BlazorBlueprint.Primitives.SelectOption<Guid?>>();

    /// <summary>
    /// False when no draft exists, because the null-conditional yields null, and false for a
    /// whitespace-only title such as "   ".
    /// </summary>
    private bool CanSaveNewShooting => !string.IsNullOrWhiteSpace(_newShooting?.Title);

    protected override async Task OnParametersSetAsync()
    {
        // Drops any open draft so one started for a previous Id, with that Id as ProjectId, does
        // not survive a route change.
        _newShooting = null;
        _project = await Repository.GetByIdAsync(Id);
        _notFound = _project is null;

        // Clears lists left over from a previously shown project so stale shootings and assets do
        // not render under the not-found message.
        if (_project is null)
        {
            _shootings = Array.Empty<Shooting>();
            _assets = Array.Empty<Asset>();
            return;
        }

        // Both queries filter by the route Id and run one after the other.
        _shootings = await ShootingRepository.QueryAsync(projectId: Id);
        _assets = await AssetRepository.QueryAsync(projectId: Id);
    }

    /// <summary>
    /// Opens the inline add-shooting card. Pre-selects this project
    /// and builds the client option list once when the form opens.
    /// </summary>
    private async Task BeginCreateShootingAsync()
    {
        // Clients are read again each time the form opens, so a client added elsewhere shows up on
        // the next open.
        var clients = await ClientRepository.GetAllAsync();
        // The null-valued "no client" entry is put first; with two clients the select gets three
        // options, the null one at the top.
        _newShootingClientOptions = new[] { new BlazorBlueprint.Primitives.SelectOption<Guid?>(null, L["Option_NoClient"]) }
            .Concat(clients.Select(client => new BlazorBlueprint.Primitives.SelectOption<Guid?>(client.Id, client.Name)))
            .ToList();

        // Title starts empty, so the Save button starts disabled through CanSaveNewShooting.
        _newShooting = new Shooting
        {
            Title = string.Empty,
            State = ShootingState.Created,
            ProjectId = Id,
        };
    }

    /// <summary>
    /// Clearing the draft also re-enables the header's New button, whose disabled state reads
    /// _newShooting.
    /// </summary>
    private void CancelCreateShooting() => _newShooting = null;

    /// <summary>Persists the draft and refreshes this page's shooting list and the sidebar counts.</summary>
    private async Task SaveNewShootingAsync()
    {
        // Re-checked here because the button's disabled state only reflects the last render.
        if (_newShooting is null || !CanSaveNewShooting)
        {
            return;
        }

        // Title is known to be non-blank at this point, so Trim is safe; "  Day 1 " is stored as
        // "Day 1".
        _newShooting.Title = _newShooting.Title.Trim();
        await ShootingRepository.AddAsync(_newShooting);
        // Reached only after AddAsync returns; if it throws, the draft stays open and the list is
        // not reloaded.
        _newShooting = null;
        // Reloaded from the repository instead of appending the draft, so the list shows the
        // stored data.
        _shootings = await ShootingRepository.QueryAsync(projectId: Id);
        // Runs last, after the page's own list is current.
        await SidebarCounts.RefreshAsync();
    }

    /// <summary>Opens the ingest/preview page.</summary>
    private void GoToIngest() => Navigation.NavigateTo("ingest");

    /// <summary>
    /// Sequence numbers are fixed literals per call site, which Blazor's diffing relies on;
    /// conditional branches use distinct numbers so their frames never share a slot.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // Falls back to the localized projects label while loading or when the project is not
        // found.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(0, L["PageTitle_Format", _project?.Title ?? L["Nav_Projects"].Value].Value)));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "admin-page detail-page");

        builder.OpenElement(4, "a");
        builder.AddAttribute(5, "class", "detail-back");
        // Relative href, resolved against the document base like the navigation targets below.
        builder.AddAttribute(6, "href", "projects");
        builder.OpenComponent<LucideIcon>(7);
        builder.AddComponentParameter(8, "Name", "arrow-left");
        builder.AddComponentParameter(9, "Size", 14);
        builder.CloseComponent();
        builder.AddContent(10, " ");
        builder.AddContent(11, L["Detail_BackToProjects"].Value);
        builder.CloseElement();

        // Only true after a completed lookup that returned null.
        if (_notFound)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "grid-empty");
            builder.AddContent(14, L["Project_NotFound"].Value);
            builder.CloseElement();
        }
        else if (_project is not null)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "page-header");
            builder.OpenElement(17, "h1");
            builder.AddContent(18, _project.Title);
            builder.CloseElement();
            builder.CloseElement();

            // Each card gets its own outer sequence; the master-data card passes a null header
            // class so no Class parameter is sent.
            RenderCard(builder, 19, null, header => RenderCardTitle(header, 0, "Detail_MasterData"), RenderMasterData);
            RenderCard(builder, 20, "detail-card-header", RenderShootingsHeader, RenderShootings);
            RenderCard(builder, 21, "detail-card-header", RenderAssetsHeader, RenderAssets);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Returns a fragment so the lookup happens when the child component renders its content.
    /// </summary>
    private RenderFragment LocalizedText(string key) => builder => builder.AddContent(0, L[key].Value);

    /// <summary>
    /// Wraps header and body fragments in the card components inside one region, so callers only
    /// supply one sequence number.
    /// </summary>
    private static void RenderCard(RenderTreeBuilder builder, int sequence, string? headerClass, RenderFragment header, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BbCard>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<BbCardHeader>(0);
            // Class is set only when given, leaving the header's parameter unset otherwise.
            if (headerClass is not null)
            {
                card.AddComponentParameter(1, "Class", headerClass);
            }
            card.AddAttribute(2, "ChildContent", header);
            card.CloseComponent();

            card.OpenComponent<BbCardContent>(3);
            card.AddAttribute(4, "ChildContent", content);
            card.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderCardTitle(RenderTreeBuilder builder, int sequence, string key)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BbCardTitle>(0);
        builder.AddAttribute(1, "ChildContent", LocalizedText(key));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Variant and Disabled are passed only when supplied, so omitted arguments leave the button's
    /// own parameter values in place.
    /// </summary>
    private void RenderButton(RenderTreeBuilder builder, int sequence, string textKey, EventCallback<MouseEventArgs> onClick,
        ButtonVariant? variant = null, bool? disabled = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BbButton>(0);
        if (variant is { } buttonVariant)
        {
            builder.AddComponentParameter(1, "Variant", buttonVariant);
        }
        builder.AddComponentParameter(2, "OnClick", onClick);
        if (disabled is { } isDisabled)
        {
            builder.AddComponentParameter(3, "Disabled", isDisabled);
        }
        builder.AddAttribute(4, "ChildContent", LocalizedText(textKey));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Always uses the secondary badge style with plain text content.
    /// </summary>
    private static void RenderBadge(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<BbBadge>(0);
        builder.AddComponentParameter(1, "Variant", BadgeVariant.Secondary);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(badge => badge.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderTerm(RenderTreeBuilder builder, int sequence, string labelKey)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "dt");
        builder.AddContent(1, L[labelKey].Value);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Nests the term at 0 and the value at 1 inside its own region, producing a dt/dd pair for the
    /// dl.
    /// </summary>
    private void RenderDefinition(RenderTreeBuilder builder, int sequence, string labelKey, string value)
    {
        builder.OpenRegion(sequence);
        RenderTerm(builder, 0, labelKey);
        builder.OpenElement(1, "dd");
        builder.AddContent(2, value);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderMasterData(RenderTreeBuilder builder)
    {
        // Only reached through the branch of BuildRenderTree that checked _project is not null.
        var project = _project!;

        builder.OpenElement(0, "dl");
        builder.AddAttribute(1, "class", "detail-grid");

        RenderTerm(builder, 2, "Field_Client");
        builder.OpenElement(3, "dd");
        // Links to the client's page when one is attached, otherwise shows an em dash.
        if (project.Client is { } client)
        {
            builder.OpenElement(4, "a");
            builder.AddAttribute(5, "class", "grid-link");
            builder.AddAttribute(6, "href", $"clients/{client.Id}");
            builder.AddContent(7, client.Name);
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(8, "—");
        }
        builder.CloseElement();

        // A blank or whitespace-only description shows as an em dash.
        RenderDefinition(builder, 9, "Field_Description",
            string.IsNullOrWhiteSpace(project.Description) ? "—" : project.Description);
        // "g" is the short date plus short time pattern of the current culture.
        RenderDefinition(builder, 10, "Field_Created", project.Created.ToString("g"));
        RenderDefinition(builder, 11, "Field_Modified", project.LastModified.ToString("g"));

        builder.CloseElement();
    }

    private void RenderShootingsHeader(RenderTreeBuilder builder)
    {
        RenderCardTitle(builder, 0, "Nav_Shootings");
        // Disabled while a draft is open, so BeginCreateShootingAsync cannot run again and replace
        // it.
        RenderButton(builder, 1, "Shootings_New",
            EventCallback.Factory.Create<MouseEventArgs>(this, BeginCreateShootingAsync),
            ButtonVariant.Outline, disabled: _newShooting is not null);
    }

    private void RenderShootings(RenderTreeBuilder builder)
    {
        // The form takes the place of the empty message only; when shootings exist, the list still
        // renders below the form.
        if (_newShooting is not null)
        {
            RenderNewShootingForm(builder, 0, _newShooting);
        }
        else if (_shootings.Count == 0)
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "grid-empty");
            builder.AddContent(3, L["Grid_Empty"].Value);
            builder.CloseElement();
        }

        if (_shootings.Count > 0)
        {
            builder.OpenElement(4, "ul");
            builder.AddAttribute(5, "class", "detail-list");
            foreach (var shooting in _shootings)
            {
                RenderShootingRow(builder, 6, shooting);
            }
            builder.CloseElement();
        }
    }

    /// <summary>
    /// TInput must accept Id, Value, ValueChanged and ValueExpression parameters. Wrapping setValue
    /// in an EventCallback with this as receiver re-renders this page on each change, which keeps
    /// CanSaveNewShooting and the Save button's state current.
    /// </summary>
    private void RenderTextField<TInput>(RenderTreeBuilder builder, int sequence, string id, string labelKey,
        string? value, Action<string?> setValue, Expression<Func<string?>> valueExpression)
        where TInput : IComponent
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-field");

        builder.OpenComponent<BbLabel>(2);
        builder.AddComponentParameter(3, "For", id);
        builder.AddAttribute(4, "ChildContent", LocalizedText(labelKey));
        builder.CloseComponent();

        builder.OpenComponent<TInput>(5);
        builder.AddComponentParameter(6, "Id", id);
        builder.AddComponentParameter(7, "Value", value);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string?>(this, setValue));
        builder.AddComponentParameter(9, "ValueExpression", valueExpression);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Every field writes straight into the draft object through setter lambdas, so nothing is
    /// copied back on save.
    /// </summary>
    private void RenderNewShootingForm(RenderTreeBuilder builder, int sequence, Shooting shooting)
    {
        builder.OpenRegion(sequence);

        RenderTextField<BbInput>(builder, 0, "project-shooting-title", "Field_Title",
            shooting.Title, value => shooting.Title = value, () => shooting.Title);

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "form-field");
        builder.OpenComponent<BbLabel>(3);
        builder.AddAttribute(4, "ChildContent", LocalizedText("Field_Client"));
        builder.CloseComponent();
        // Values are Guid?, so choosing the first option sets ClientId to null.
        builder.OpenComponent<BbFormFieldSelect<Guid?>>(5);
        builder.AddComponentParameter(6, "Options", _newShootingClientOptions);
        builder.AddComponentParameter(7, "Placeholder", L["Option_NoClient"].Value);
        builder.AddComponentParameter(8, "Value", shooting.ClientId);
        builder.AddComponentParameter(9, "ValueChanged",
            EventCallback.Factory.Create<Guid?>(this, value => shooting.ClientId = value));
        builder.AddComponentParameter(10, "ValueExpression", (Expression<Func<Guid?>>)(() => shooting.ClientId));
        builder.CloseComponent();
        builder.CloseElement();

        RenderTextField<BbInput>(builder, 11, "project-shooting-location", "Field_Location",
            shooting.Location, value => shooting.Location = value, () => shooting.Location);

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "form-field");
        builder.OpenComponent<BbLabel>(14);
        builder.AddAttribute(15, "ChildContent", LocalizedText("Field_ProductionDate"));
        builder.CloseComponent();
        builder.OpenComponent<BbFormFieldDatePicker>(16);
        builder.AddComponentParameter(17, "Placeholder", L["Field_PickDate"].Value);
        builder.AddComponentParameter(18, "Value", shooting.ProductionDate);
        builder.AddComponentParameter(19, "ValueChanged",
            EventCallback.Factory.Create<DateTime?>(this, value => shooting.ProductionDate = value));
        // The expression points at the draft's own property, matching the pattern of the other
        // fields.
        builder.AddComponentParameter(20, "ValueExpression", (Expression<Func<DateTime?>>)(() => shooting.ProductionDate));
        builder.CloseComponent();
        builder.CloseElement();

        RenderTextField<BbTextarea>(builder, 21, "project-shooting-description", "Field_Description",
            shooting.Description, value => shooting.Description = value, () => shooting.Description);

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "flex items-center gap-2");
        // Disabled is computed at render time from the current title and refreshes after each
        // keystroke callback.
        RenderButton(builder, 24, "Action_Save",
            EventCallback.Factory.Create<MouseEventArgs>(this, SaveNewShootingAsync),
            disabled: !CanSaveNewShooting);
        RenderButton(builder, 25, "Action_Cancel",
            EventCallback.Factory.Create<MouseEventArgs>(this, CancelCreateShooting),
            ButtonVariant.Outline);
        builder.CloseElement();

        builder.CloseRegion();
    }

    private void RenderShootingRow(RenderTreeBuilder builder, int sequence, Shooting shooting)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "li");

        builder.OpenElement(1, "a");
        builder.AddAttribute(2, "class", "grid-link");
        builder.AddAttribute(3, "href", $"shootings/{shooting.Id}");
        builder.AddContent(4, shooting.Title);
        builder.CloseElement();
        builder.AddContent(5, " ");

        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "asset-sub");
        // "d" is the culture's short date; shootings without a production date show an em dash.
        builder.AddContent(8, shooting.ProductionDate?.ToString("d") ?? "—");
        builder.CloseElement();
        builder.AddContent(9, " ");

        // The key is built from the enum name, for example ShootingState.Created becomes
        // "State_Created".
        RenderBadge(builder, 10, L[$"State_{shooting.State}"].Value);
        builder.AddContent(11, " ");

        var importLabel = L["Detail_ImportToShooting"].Value;
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "row-actions");
        builder.OpenElement(14, "a");
        builder.AddAttribute(15, "class", "icon-button");
        // Passes this shooting's Id as a query parameter, unlike the header button, which opens
        // the ingest page without one.
        builder.AddAttribute(16, "href", $"ingest?shootingId={shooting.Id}");
        builder.AddAttribute(17, "title", importLabel);
        builder.OpenComponent<LucideIcon>(18);
        builder.AddComponentParameter(19, "Name", "import");
        builder.AddComponentParameter(20, "Size", 16);
        builder.AddComponentParameter(21, "AriaLabel", importLabel);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderAssetsHeader(RenderTreeBuilder builder)
    {
        RenderCardTitle(builder, 0, "Nav_Assets");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "flex items-center gap-2");
        // The count comes from the list loaded in OnParametersSetAsync and is formatted by the
        // localized string.
        RenderBadge(builder, 3, L["Assets_CountFormat", _assets.Count].Value);
        RenderButton(builder, 4, "Detail_ImportAssets",
            EventCallback.Factory.Create<MouseEventArgs>(this, GoToIngest),
            ButtonVariant.Outline);
        builder.CloseElement();
    }

    private void RenderAssets(RenderTreeBuilder builder)
    {
        // Receives the whole asset list plus localized text for the empty case.
        builder.OpenComponent<AssetGallery>(0);
        builder.AddComponentParameter(1, "Items", _assets);
        builder.AddComponentParameter(2, "EmptyText", L["Detail_NoAssets"].Value);
        builder.CloseComponent();
    }
}

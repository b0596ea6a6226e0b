/*
 * Serves the /projects page: it lists projects in a sortable data grid and edits them in an inline
 * card form, building the whole render tree in C# instead of markup. LoadAsync fills the project
 * list and the client dropdown options. BeginCreate or BeginEdit places a working Project in
 * _editing, and that makes BuildRenderTree show the editor card above the grid. SaveAsync and
 * DeleteAsync write through the repositories, then reload both lists and refresh the sidebar
 * counts. _editing and _isNew together decide whether saving adds or updates, and setting _editing
 * back to null hides the editor.
 */
using System.Linq.Expressions;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using BlazorBlueprint.Primitives;
using ZalviRel.Core.Models;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages;

[Route("/projects")]
public class Projects : ComponentBase
{
    private IReadOnlyList<Project> _projects = Array.Empty<Project>();
    /// <summary>
    /// Dropdown options for the client field, rebuilt on every LoadAsync with a leading null entry
    /// so a project can have no client.
    /// </summary>
    private IReadOnlyList<SelectOption<Guid?>> _clientOptions = Array.Empty<SelectOption<Guid?>>();
    /// <summary>
    /// Working copy bound to the editor form; null means the editor is hidden, and the field
    /// renderers assume it is non-null whenever they run.
    /// </summary>
    private Project? _editing;
    /// <summary>
    /// Chooses between AddAsync and UpdateAsync in SaveAsync; it only matters while _editing is
    /// non-null.
    /// </summary>
    private bool _isNew;

    [Inject] private IProjectRepository Repository { get; set; } = default!;
    [Inject] private IClientRepository ClientRepository { get; set; } = default!;
    [Inject] private IShootingRepository ShootingRepository { get; set; } = default!;
    [Inject] private DialogService Dialogs { get; set; } = default!;
    [Inject] private SidebarCounts SidebarCounts { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;

    /// <summary>
    /// A title of null, empty or only spaces, such as "   ", gives false; with no editor open the
    /// title is null, so this is also false.
    /// </summary>
    private bool CanSave => !string.IsNullOrWhiteSpace(_editing?.Title);

    /// <summary>
    /// Row clicks navigate to the relative path projects/{Id}, the same target as the title link
    /// and the eye icon.
    /// </summary>
    private void OpenDetail(Project project) =>
        Navigation.NavigateTo($"projects/{project.Id}");

    protected override async Task OnInitializedAsync()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Projects load before clients; both lists are replaced whole, so the grid and dropdown
        // reflect the repository after every save or delete.
        _projects = await Repository.GetAllAsync();
        var clients = await ClientRepository.GetAllAsync();
        // The first option has a null value and the localized no-client label; clients follow in
        // repository order, so two clients give three options, and picking the first sets ClientId
        // to null.
        _clientOptions = new[] { new SelectOption<Guid?>(null, L["Option_NoClient"]) }
            .Concat(clients.Select(client => new SelectOption<Guid?>(client.Id, client.Name)))
            .ToList();
    }

    private void BeginCreate()
    {
        _isNew = true;
        // Starting with an empty title keeps CanSave false, so Save stays disabled until something
        // is typed.
        _editing = new Project { Title = string.Empty };
    }

    private void BeginEdit(Project project)
    {
        _isNew = false;
        // Copies the fields into a new object so typing in the form does not change the row shown
        // in the grid; cancelling just drops the copy.
        _editing = new Project
        {
            Id = project.Id,
            Title = project.Title,
            Description = project.Description,
            ClientId = project.ClientId,
            Created = project.Created,
            LastModified = project.LastModified
        };
    }

    /// <summary>
    /// Hiding the editor needs only clearing _editing; nothing was written, so no reload is done.
    /// </summary>
    private void CancelEdit() => _editing = null;

    private async Task SaveAsync()
    {
        // Returns early without closing the editor when there is nothing to save or the title is
        // blank.
        if (_editing is null || !CanSave) return;
        if (_isNew)
        {
            await Repository.AddAsync(_editing);
            // Only on create, the shooting repository is asked to ensure general shootings exist,
            // passing the localized title for them.
            await ShootingRepository.EnsureGeneralShootingsAsync(L["Shooting_GeneralTitle"]);
        }
        else
        {
            await Repository.UpdateAsync(_editing);
        }
        // Clearing the editor first and then reloading means the next render shows the stored
        // state without the form; sidebar counts are refreshed last because adds and deletes
        // change them.
        _editing = null;
        await LoadAsync();
        await SidebarCounts.RefreshAsync();
    }

    private async Task DeleteAsync(Project project)
    {
        // Asks for confirmation with the project title formatted into the heading and a
        // destructive styling option.
        var result = await Dialogs.ConfirmAsync(L["Confirm_DeleteTitle", project.Title], L["Confirm_DeleteText"],
            new ConfirmDialogOptions { Destructive = true });
        // Declining leaves data and lists untouched.
        if (!result.Confirmed) return;
        await Repository.DeleteAsync(project.Id);
        await LoadAsync();
        await SidebarCounts.RefreshAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per call site so the diffing algorithm can match frames
        // between renders.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent",
            Text(L["PageTitle_Format", L["Nav_Projects"].Value].Value));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "admin-page");

        // Each helper runs inside its own region, so its sequence numbers may restart at 0 without
        // clashing with this method's numbers.
        builder.OpenRegion(4);
        RenderHeader(builder);
        builder.CloseRegion();

        // The editor card exists in the tree only while a project is being created or edited.
        if (_editing is not null)
        {
            builder.OpenRegion(5);
            RenderEditor(builder);
            builder.CloseRegion();
        }

        builder.OpenRegion(6);
        RenderGrid(builder);
        builder.CloseRegion();

        builder.CloseElement();
    }

    /// <summary>
    /// Wraps a plain string as a RenderFragment for components that take ChildContent.
    /// </summary>
    private static RenderFragment Text(string text) => content => content.AddContent(0, text);

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-header");
        builder.OpenElement(2, "h1");
        builder.AddContent(3, L["Nav_Projects"].Value);
        builder.CloseElement();
        builder.OpenComponent<BbButton>(4);
        // Clicking New while another edit is open replaces that working copy and discards unsaved
        // changes.
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginCreate));
        builder.AddComponentParameter(6, "ChildContent", Text(L["Projects_New"].Value));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderEditor(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbCard>(0);
        builder.AddComponentParameter(1, "Class", "mt-6 max-w-xl");
        // The card is built from nested fragments: the header shows "New" or "Edit" by _isNew, the
        // body holds the fields and the footer holds the buttons.
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<BbCardHeader>(0);
            card.AddComponentParameter(1, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<BbCardTitle>(0);
                header.AddComponentParameter(1, "ChildContent",
                    Text(_isNew ? L["Projects_New"].Value : L["Action_Edit"].Value));
                header.CloseComponent();
            }));
            card.CloseComponent();

            card.OpenComponent<BbCardContent>(2);
            card.AddComponentParameter(3, "ChildContent", (RenderFragment)RenderEditorFields);
            card.CloseComponent();

            card.OpenComponent<BbCardFooter>(4);
            card.AddComponentParameter(5, "Class", "flex items-center gap-2");
            card.AddComponentParameter(6, "ChildContent", (RenderFragment)RenderEditorActions);
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderEditorFields(RenderTreeBuilder builder)
    {
        // Captured in a local so every ValueChanged lambda writes into the same working copy that
        // was current when this fragment rendered.
        var editing = _editing!;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-field");
        builder.OpenComponent<BbLabel>(2);
        builder.AddComponentParameter(3, "For", "project-title");
        builder.AddComponentParameter(4, "ChildContent", Text(L["Field_Title"].Value));
        builder.CloseComponent();
        builder.OpenComponent<BbInput>(5);
        builder.AddComponentParameter(6, "Id", "project-title");
        builder.AddComponentParameter(7, "Value", editing.Title);
        // ValueChanged writes user input back into the working copy, and ValueExpression tells the
        // input which model property it is bound to.
        builder.AddComponentParameter(8, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => { editing.Title = value; }));
        builder.AddComponentParameter(9, "ValueExpression", (Expression<Func<string>>)(() => editing.Title));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "form-field");
        builder.OpenComponent<BbLabel>(12);
        builder.AddComponentParameter(13, "ChildContent", Text(L["Field_Client"].Value));
        builder.CloseComponent();
        // The select binds to the nullable ClientId; the null option maps to no client.
        builder.OpenComponent<BbFormFieldSelect<Guid?>>(14);
        builder.AddComponentParameter(15, "Options", _clientOptions);
        builder.AddComponentParameter(16, "Placeholder", L["Option_NoClient"].Value);
        builder.AddComponentParameter(17, "Value", editing.ClientId);
        builder.AddComponentParameter(18, "ValueChanged",
            EventCallback.Factory.Create<Guid?>(this, value => { editing.ClientId = value; }));
        builder.AddComponentParameter(19, "ValueExpression", (Expression<Func<Guid?>>)(() => editing.ClientId));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "form-field");
        builder.OpenComponent<BbLabel>(22);
        builder.AddComponentParameter(23, "For", "project-description");
        builder.AddComponentParameter(24, "ChildContent", Text(L["Field_Description"].Value));
        builder.CloseComponent();
        builder.OpenComponent<BbTextarea>(25);
        builder.AddComponentParameter(26, "Id", "project-description");
        builder.AddComponentParameter(27, "Value", editing.Description);
        builder.AddComponentParameter(28, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => { editing.Description = value; }));
        builder.AddComponentParameter(29, "ValueExpression", (Expression<Func<string>>)(() => editing.Description));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderEditorActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbButton>(0);
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // Disabled is computed at render time; the callbacks are created with this as receiver, so
        // each input change re-renders the component and re-evaluates CanSave.
        builder.AddComponentParameter(2, "Disabled", !CanSave);
        builder.AddComponentParameter(3, "ChildContent", Text(L["Action_Save"].Value));
        builder.CloseComponent();

        builder.OpenComponent<BbButton>(4);
        builder.AddComponentParameter(5, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
        builder.AddComponentParameter(7, "ChildContent", Text(L["Action_Cancel"].Value));
        builder.CloseComponent();
    }

    private void RenderGrid(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbDataGrid<Project>>(0);
        builder.AddComponentParameter(1, "Items", _projects);
        // Rows are keyed by Id so the grid can keep row identity across reloads.
        builder.AddComponentParameter(2, "ItemKey", (Func<Project, object>)(p => p.Id));
        builder.AddComponentParameter(3, "Class", "mt-6");
        builder.AddComponentParameter(4, "OnRowClick", EventCallback.Factory.Create<Project>(this, OpenDetail));
        builder.AddComponentParameter(5, "EmptyTemplate", (RenderFragment)(empty =>
        {
            empty.OpenElement(0, "div");
            empty.AddAttribute(1, "class", "grid-empty");
            empty.AddContent(2, L["Grid_Empty"].Value);
            empty.CloseElement();
        }));
        builder.AddComponentParameter(6, "Columns", (RenderFragment)RenderColumns);
        builder.CloseComponent();
    }

    private void RenderColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbDataGridPropertyColumn<Project, string>>(0);
        builder.AddComponentParameter(1, "Property", (Expression<Func<Project, string>>)(p => p.Title));
        builder.AddComponentParameter(2, "Title", L["Field_Title"].Value);
        builder.AddComponentParameter(3, "Sortable", true);
        // The title cell is a plain link to the detail page, so it can be opened in a new tab as
        // well as by row click.
        builder.AddComponentParameter(4, "CellTemplate", (RenderFragment<Project>)(project => cell =>
        {
            cell.OpenElement(0, "a");
            cell.AddAttribute(1, "class", "grid-link");
            cell.AddAttribute(2, "href", $"projects/{project.Id}");
            cell.AddContent(3, project.Title);
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<BbDataGridTemplateColumn<Project>>(5);
        builder.AddComponentParameter(6, "Title", L["Field_Client"].Value);
        // Shows the loaded client name, or a dash when the project has no Client object.
        builder.AddComponentParameter(7, "CellTemplate", (RenderFragment<Project>)(project => cell =>
            cell.AddContent(0, project.Client?.Name ?? "—")));
        builder.CloseComponent();

        builder.OpenComponent<BbDataGridPropertyColumn<Project, DateTime>>(8);
        builder.AddComponentParameter(9, "Property", (Expression<Func<Project, DateTime>>)(p => p.Created));
        builder.AddComponentParameter(10, "Title", L["Field_Created"].Value);
        // "d" is the .NET short date format, so the display follows the current culture.
        builder.AddComponentParameter(11, "Format", "d");
        builder.AddComponentParameter(12, "Sortable", true);
        builder.CloseComponent();

        builder.OpenComponent<BbDataGridTemplateColumn<Project>>(13);
        builder.AddComponentParameter(14, "Title", string.Empty);
        // Unlabelled fixed-width column for the open, edit and delete icons.
        builder.AddComponentParameter(15, "Width", "132px");
        builder.AddComponentParameter(16, "CellTemplate", (RenderFragment<Project>)(project => cell =>
            RenderRowActions(cell, project)));
        builder.CloseComponent();
    }

    private void RenderRowActions(RenderTreeBuilder builder, Project project)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row-actions");

        builder.OpenElement(2, "a");
        builder.AddAttribute(3, "class", "icon-button");
        builder.AddAttribute(4, "href", $"projects/{project.Id}");
        builder.AddAttribute(5, "title", L["Action_Open"].Value);
        RenderIcon(builder, 6, "eye", L["Action_Open"].Value);
        builder.CloseElement();

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "icon-button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "title", L["Action_Edit"].Value);
        builder.AddAttribute(11, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => BeginEdit(project)));
        // Stopping propagation keeps the edit click from also reaching the grid row and triggering
        // navigation to the detail page.
        builder.AddEventStopPropagationAttribute(19, "onclick", true);
        RenderIcon(builder, 12, "pencil", L["Action_Edit"].Value);
        builder.CloseElement();

        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "class", "icon-button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "title", L["Action_Delete"].Value);
        // Each row's lambda captures its own project, so delete acts on the row that was clicked.
        builder.AddAttribute(17, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(project)));
        // As with edit, stops the row click so confirming a delete does not navigate away.
        builder.AddEventStopPropagationAttribute(20, "onclick", true);
        RenderIcon(builder, 18, "trash-2", L["Action_Delete"].Value);
        builder.CloseElement();

        builder.CloseElement();
    }

    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, string label)
    {
        // The region isolates the icon's internal sequence numbers 0 to 3; the caller passes the
        // outer sequence that places the whole region in its own numbering.
        builder.OpenRegion(sequence);
        builder.OpenComponent<LucideIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", 16);
        builder.AddComponentParameter(3, "AriaLabel", label);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}

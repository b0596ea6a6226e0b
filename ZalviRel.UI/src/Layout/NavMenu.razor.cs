/*
 * Builds the sidebar navigation by hand into a render tree: a main nav of links, some with live
 * count badges, and a footer with a background activity indicator and a settings link. On init it
 * subscribes to SidebarCounts.Changed and then awaits a refresh. Each change schedules a re-render
 * through InvokeAsync, and Dispose removes the subscription. Each link and span is wrapped in a
 * region, so sequence numbers inside a helper restart at zero.
 */
#nullable enable

using BlazorBlueprint.Icons.Lucide.Components;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services;
using ZalviRel.UI.Services.Jobs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Layout;

public class NavMenu : ComponentBase, IDisposable
{
    /// <summary>
    /// Added with no value to each element built here, so stylesheet rules keyed on this attribute
    /// match them.
    /// </summary>
    private const string ScopeAttribute = "b-2bu2xvpewk";

    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;
    [Inject] private SidebarCounts Counts { get; set; } = null!;


    #region Overrides
    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the refresh means that a Changed raised during RefreshAsync, if any,
        // still triggers a re-render.
        Counts.Changed += OnCountsChanged;
        await Counts.RefreshAsync(default);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nav-container");
        builder.AddAttribute(2, ScopeAttribute);

        builder.OpenElement(3, "nav");
        builder.AddAttribute(4, "class", "nav-main");
        builder.AddAttribute(5, ScopeAttribute);
        AddSpan(builder, 6, "nav-section-label", L["Nav_SectionWork"].Value);
        // The empty href with NavLinkMatch.All keeps Dashboard active only on the root URL; prefix
        // matching would mark it active on every page.
        AddNavLink(builder, 10, "", "layout-dashboard", "Nav_Dashboard", match: NavLinkMatch.All);
        // The badge is a delegate, so Counts is read on each render and shows the current value.
        AddNavLink(builder, 11, "clients", "users", "Nav_Clients", () => Counts.Clients);
        AddNavLink(builder, 12, "projects", "folder", "Nav_Projects", () => Counts.Projects);
        AddNavLink(builder, 13, "shootings", "camera", "Nav_Shootings", () => Counts.Shootings);
        AddNavLink(builder, 14, "assets", "images", "Nav_Assets");
        AddNavLink(builder, 15, "ingest", "import", "Nav_Ingest");
        AddNavLink(builder, 16, "archive", "archive", "Nav_Archive");
        builder.CloseElement();

        builder.OpenElement(17, "nav");
        builder.AddAttribute(18, "class", "nav-footer");
        builder.AddAttribute(19, ScopeAttribute);
        builder.OpenComponent<BackgroundActivityIndicator>(21);
        builder.CloseComponent();
        AddNavLink(builder, 22, "settings", "settings", "Nav_Settings");
        builder.CloseElement();

        builder.CloseElement();
    }
    #endregion Overrides
    #region Rendering helpers
    private void AddNavLink(RenderTreeBuilder builder, int sequence, string href, string icon, string textKey,
        Func<int?>? badge = null, NavLinkMatch? match = null)
    {
        // Sequence numbers must be unique and stable at each call site; inside the region,
        // numbering restarts from 0.
        builder.OpenRegion(sequence);
        builder.OpenComponent<NavLink>(0);
        builder.AddComponentParameter(1, "class", "nav-link");
        builder.AddComponentParameter(2, "href", href);
        // With no match given, the Match parameter is left out and NavLink keeps its default.
        if (match.HasValue)
            builder.AddComponentParameter(3, "Match", match.Value);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<LucideIcon>(0);
            content.AddComponentParameter(1, "Name", icon);
            content.AddComponentParameter(2, "Size", 16);
            content.CloseComponent();
            content.AddMarkupContent(3, " ");
            AddSpan(content, 4, "nav-text", L[textKey].Value);
            // A badge appears only when a delegate is passed and it returns a value; null hides
            // it, and 0 still shows as "0".
            if (badge?.Invoke() is int count)
                AddSpan(content, 5, "nav-badge", count);
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AddSpan(RenderTreeBuilder builder, int sequence, string cssClass, object? content)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, ScopeAttribute);
        builder.AddContent(3, content);
        builder.CloseElement();
        builder.CloseRegion();
    }
    #endregion Rendering helpers
    #region Event handlers
    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's context even if Changed is raised from
    /// another thread; the task is not awaited.
    /// </summary>
    private void OnCountsChanged() => InvokeAsync(StateHasChanged);
    #endregion Event handlers
    #region Interface implementations
    /// <summary>
    /// Without this, SidebarCounts would keep a reference to this component and keep re-rendering
    /// it after removal.
    /// </summary>
    public void Dispose() => Counts.Changed -= OnCountsChanged;
    #endregion Interface implementations
}

/*
 * Draws the application's top bar by hand in BuildRenderTree. The bar has a sidebar toggle that
 * forwards clicks to the parent's OnToggleSidebar callback, a static brand block, a breadcrumb, a
 * search box, a status chip and a theme toggle. The breadcrumb's last crumb comes from the current
 * URL's first segment, looked up in the shared Sections table and localized. The component
 * subscribes to NavigationManager.LocationChanged on init and unsubscribes in Dispose, so the
 * crumb re-renders after each route change. The theme service is initialized once, after the first
 * render, followed by a redraw.
 */
using System;
using System.Threading.Tasks;
using BlazorBlueprint.Icons.Lucide.Components;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Layout
{
    public class AppBar : ComponentBase, IDisposable
    {
        /// <summary>
        /// Inserted through AddMarkupContent, so it goes out unencoded and is diffed as one opaque
        /// block; quotes inside must stay escaped.
        /// </summary>
        private const string BrandMarkup =
            "<a class=\"brand\" href><svg class=\"brand-mark\" viewBox=\"0 0 64 64\" aria-hidden=\"true\">" +
            "<g fill=\"none\" stroke=\"currentColor\" stroke-width=\"3\" stroke-linejoin=\"round\">" +
            "<rect x=\"16\" y=\"16\" width=\"36\" height=\"28\" rx=\"2\"></rect>" +
            "<rect x=\"10\" y=\"10\" width=\"36\" height=\"28\" rx=\"2\"></rect></g>" +
            "<rect x=\"16\" y=\"50\" width=\"36\" height=\"4\" fill=\"var(--primary)\"></rect></svg>\n" +
            "<span class=\"brand-name\">ingest<span class=\"brand-dot\">.</span>studio</span></a>";

        [Inject] private ThemeService Theme { get; set; } = default!;
        [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;

        /// <summary>
        /// Parent-supplied; an unset EventCallback does nothing when invoked, so the button is
        /// harmless without a handler.
        /// </summary>
        [Parameter] public EventCallback OnToggleSidebar { get; set; }

        private string CurrentSection
        {
            get
            {
                // Split always yields at least one element, so index 0 exists even at the root,
                // where the relative path is "" and maps to Nav_Dashboard. Example:
                // "projects/42?tab=a" gives "projects", which maps to the localized Nav_Projects.
                var first = Navigation.ToBaseRelativePath(Navigation.Uri)
                    .Split('/', '?', '#')[0];
                // The dictionary ignores case, so "Clients" also matches; an unknown segment is
                // shown raw rather than localized.
                return Sections.LabelKeyBySegment.TryGetValue(first, out var key) ? L[key] : first;
            }
        }

        /// <summary>
        /// Sequence numbers are literal and increasing so the diff can match nodes across renders;
        /// new nodes need fresh unique numbers, not computed ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "appbar-inner");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "appbar-left");

            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "class", "icon-button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "title", L["AppBar_ToggleNavigation"].Value);
            // Created with this as receiver, so AppBar itself re-renders after the parent's
            // handler completes.
            builder.AddAttribute(8, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => OnToggleSidebar.InvokeAsync()));
            builder.OpenComponent<LucideIcon>(9);
            builder.AddComponentParameter(10, "Name", "panel-left");
            builder.AddComponentParameter(11, "Size", 18);
            builder.AddComponentParameter(12, "AriaLabel", L["AppBar_ToggleNavigation"].Value);
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(13, BrandMarkup);

            builder.OpenElement(14, "nav");
            builder.AddAttribute(15, "class", "breadcrumb");
            builder.AddAttribute(16, "aria-label", "Breadcrumb");
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "crumb");
            builder.AddContent(19, L["AppBar_Workspace"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(20, "<span class=\"crumb-sep\">/</span>");
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "crumb crumb-current");
            // Read at render time only; it changes on screen because OnLocationChanged forces a
            // new render.
            builder.AddContent(23, CurrentSection);
            builder.CloseElement();
            builder.CloseElement();

            // Closes appbar-left, which holds the toggle, brand and breadcrumb.
            builder.CloseElement();

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "appbar-search");
            builder.OpenComponent<LucideIcon>(26);
            builder.AddComponentParameter(27, "Name", "search");
            builder.AddComponentParameter(28, "Size", 15);
            builder.AddComponentParameter(29, "Class", "search-icon");
            builder.CloseComponent();
            builder.OpenElement(30, "input");
            builder.AddAttribute(31, "type", "search");
            builder.AddAttribute(32, "placeholder", L["AppBar_SearchPlaceholder"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(33, "<kbd>⌘K</kbd>");
            builder.CloseElement();

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "appbar-right");

            builder.OpenElement(36, "span");
            builder.AddAttribute(37, "class", "status-chip");
            builder.AddAttribute(38, "title", L["AppBar_GpuTooltip"].Value);
            builder.AddMarkupContent(39, "<span class=\"status-dot\"></span>");
            builder.AddContent(40, L["AppBar_GpuLocal"].Value);
            builder.CloseElement();

            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "class", "icon-button");
            builder.AddAttribute(43, "type", "button");
            builder.AddAttribute(44, "title", L["AppBar_ToggleTheme"].Value);
            // ToggleThemeAsync's task is awaited by the callback before the automatic re-render,
            // so the icon below reflects the new IsDark.
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleThemeAsync));
            builder.OpenComponent<LucideIcon>(46);
            // Shows the theme a click would switch to: sun while dark, moon while light.
            builder.AddComponentParameter(47, "Name", Theme.IsDark ? "sun" : "moon");
            builder.AddComponentParameter(48, "Size", 18);
            builder.AddComponentParameter(49, "AriaLabel", L["AppBar_ToggleTheme"].Value);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();

            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            // Must stay paired with the removal in Dispose, or NavigationManager keeps calling
            // into a disposed component.
            Navigation.LocationChanged += OnLocationChanged;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // Runs once; the first render used IsDark from before initialization, so
                // StateHasChanged redraws the toggle icon with the initialized state.
                await Theme.InitializeAsync();
                StateHasChanged();
            }
        }

        private Task ToggleThemeAsync() => Theme.ToggleAsync();

        // Routenwechsel aktualisieren den Breadcrumb-Abschnitt.
        private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
            => InvokeAsync(StateHasChanged);

        public void Dispose()
        {
            // Detaches the same handler instance added in OnInitialized.
            Navigation.LocationChanged -= OnLocationChanged;
        }
    }
}

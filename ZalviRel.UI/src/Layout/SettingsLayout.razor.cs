/*
 * Builds the settings area by hand as a render tree. It shows a localized title, then a navigation
 * strip of section links beside the routed settings page, which arrives as Body. The sections use
 * fixed routes. The publishing link is added only when the injected portfolio service reports it
 * available. Every link goes through one helper, which wraps a NavLink in its own region so the
 * link's inner sequence numbers can start again at zero.
 */
using BlazorBlueprint.Icons.Lucide.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Localization;

using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Platform;

namespace ZalviRel.UI.Layout;

/// <summary>The application settings area's own layout, nested in <see cref="MainLayout" />: a heading and a sub-navigation between the settings sections, above the active one.</summary>
[Layout(typeof(MainLayout))]
public class SettingsLayout : LayoutComponentBase
{
    /// <summary>
    /// Read on every render, and its IsAvailable value decides whether the publishing section
    /// appears.
    /// </summary>
    [Inject]
    private PortfolioAvailability Portfolio { get; set; } = null!;

    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are fixed literals at each call site, not counters, so Blazor's diff pairs
    /// the same frames between renders even when the optional link is left out.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "admin-page settings-page");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-header");
        builder.OpenElement(4, "p");
        builder.AddAttribute(5, "class", "settings-title");
        builder.AddContent(6, L["Nav_Settings"].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "settings-shell");

        builder.OpenElement(9, "nav");
        builder.AddAttribute(10, "class", "settings-nav");
        builder.AddAttribute(11, "aria-label", L["Settings_SectionsLabel"].Value);
        AddSectionLink(builder, 12, "settings/library", "hard-drive", "Settings_SectionLibrary");
        builder.AddMarkupContent(13, "\n            ");
        AddSectionLink(builder, 14, "settings/applications", "app-window", "Settings_SectionApplications");
        builder.AddMarkupContent(15, "\n            ");
        AddSectionLink(builder, 16, "settings/backup", "cloud-upload", "Settings_SectionBackup");
        // When this is false, sequence 17 is skipped and the device link keeps 18 either way.
        if (Portfolio.IsAvailable)
        {
            AddSectionLink(builder, 17, "settings/publishing", "globe", "Settings_SectionPublishing");
        }
        AddSectionLink(builder, 18, "settings/device", "monitor", "Settings_SectionDevice");
        builder.CloseElement();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "settings-body");
        builder.AddContent(21, Body);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void AddSectionLink(RenderTreeBuilder builder, int sequence, string href, string icon, string labelKey)
    {
        // The region gives the link's frames their own sequence space, so each caller passes one
        // outer number and the helper reuses 0 to 5 inside.
        builder.OpenRegion(sequence);
        builder.OpenComponent<NavLink>(0);
        builder.AddComponentParameter(1, "class", "settings-nav-link");
        builder.AddComponentParameter(2, "href", href);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<LucideIcon>(0);
            content.AddComponentParameter(1, "Name", icon);
            content.AddComponentParameter(2, "Size", 16);
            content.CloseComponent();
            content.AddMarkupContent(3, "\n                ");
            content.OpenElement(4, "span");
            content.AddContent(5, L[labelKey].Value);
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}

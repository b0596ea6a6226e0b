/*
 * Lays out the application shell. The portal host, toast, dialog and device-notification providers
 * are rendered first, outside the shell. They are followed by the shell itself, which holds the
 * app bar, the sidebar navigation and the page body, and then by the framework's error banner and
 * the Lightroom removal prompt. The only state is whether the sidebar is collapsed; the app bar's
 * callback toggles it, and it is applied as a class on the shell.
 */
using BlazorBlueprint.Components;
using BlazorBlueprint.Primitives.Services;
using ZalviRel.UI.Components;
using ZalviRel.UI.Components.Lightroom;
using ZalviRel.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Layout;

public class MainLayout : LayoutComponentBase
{
    /// <summary>
    /// False at start, so the sidebar begins expanded; only the app bar's callback flips it.
    /// </summary>
    private bool _sidebarCollapsed;

    [Inject] private IStringLocalizer<Strings> L { get; set; } = null!;

    private void ToggleSidebar() => _sidebarCollapsed = !_sidebarCollapsed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbPortalHost>(0);
        builder.CloseComponent();
        builder.AddMarkupContent(1, "\n");
        builder.OpenComponent<BbToastProvider>(2);
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n");
        builder.OpenComponent<BbDialogProvider>(4);
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n");
        builder.OpenComponent<DeviceNotifications>(6);
        builder.CloseComponent();
        builder.AddMarkupContent(7, "\n\n");

        builder.OpenElement(8, "div");
        // Appending null gives the bare shell class when expanded and adds sidebar-collapsed when
        // collapsed, so the collapsed styling depends on this one class.
        builder.AddAttribute(9, "class", "shell " + (_sidebarCollapsed ? "sidebar-collapsed" : null));

        builder.OpenElement(11, "header");
        builder.AddAttribute(12, "class", "appbar");
        builder.OpenComponent<AppBar>(14);
        // Created with this layout as receiver, so each toggle is followed by a re-render of the
        // layout that updates the shell class.
        builder.AddComponentParameter(15, "OnToggleSidebar", EventCallback.Factory.Create(this, ToggleSidebar));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n\n    ");

        builder.OpenElement(17, "aside");
        builder.AddAttribute(18, "class", "sidebar");
        builder.OpenComponent<NavMenu>(20);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n\n    ");

        builder.OpenElement(22, "main");
        builder.AddAttribute(23, "class", "content");
        // The routed page's content is placed here.
        builder.AddContent(25, Body);
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(26, "\n\n");

        builder.OpenElement(27, "div");
        // Blazor shows the element with this id when an unhandled error occurs. It holds a
        // localized message, a link to "." that reloads the page relative to the current address,
        // and a dismiss mark.
        builder.AddAttribute(28, "id", "blazor-error-ui");
        // Added with no value, so it renders as a bare attribute.
        builder.AddAttribute(29, "data-nosnippet");
        builder.AddContent(31, L["Layout_UnhandledError"].Value);
        builder.AddMarkupContent(32, "\n    ");
        builder.OpenElement(33, "a");
        builder.AddAttribute(34, "href", ".");
        builder.AddAttribute(35, "class", "reload");
        builder.AddContent(37, L["Layout_Reload"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n    ");
        builder.AddMarkupContent(39, "<span class=\"dismiss\">🗙</span>");
        builder.CloseElement();

        // Asks about the photos deleted in Lightroom wherever the program is on screen.
        builder.OpenComponent<LightroomRemovalsPrompt>(40);
        builder.CloseComponent();
    }
}

/*
 * Renders a settings section's browser title and its visible header from one localization key.
 * TitleKey gives the h1, TitleKey plus Intro gives the hint paragraph, and the page title nests
 * the section name in two format strings.
 */
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using ZalviRel.UI.Localization;

namespace ZalviRel.UI.Components;

public class SettingsSectionHeader : ComponentBase {
    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = null!;

    [Parameter]
    [EditorRequired]
    public string TitleKey { get; set; } = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment) (title => {
            // The translated TitleKey fills Settings_PageTitleFormat first, and that result then
            // fills PageTitle_Format.
            var section = L["Settings_PageTitleFormat", L[TitleKey].Value].Value;
            title.AddContent(2, L["PageTitle_Format", section].Value);
        }));
        builder.CloseComponent();

        builder.OpenElement(3, "header");
        builder.AddAttribute(4, "class", "settings-section-header");
        builder.OpenElement(5, "h1");
        builder.AddContent(6, L[TitleKey].Value);
        builder.CloseElement();
        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "form-hint");
        // Each TitleKey therefore needs a companion resource whose name is the key with Intro
        // appended.
        builder.AddContent(9, L[TitleKey + "Intro"].Value);
        builder.CloseElement();
        builder.CloseElement();
    }
}

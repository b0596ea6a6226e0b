/*
 * Renders an outlined badge with the CSS class scope-badge, showing the localized
 * Settings_DeviceOnly text; it takes no parameters.
 */
using JetBrains.Annotations;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using ZalviRel.UI.Localization;

namespace ZalviRel.UI.Components;

[UsedImplicitly]
public class DeviceScopeBadge : ComponentBase {
    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenComponent<BbBadge>(0);
        builder.AddComponentParameter(1, "Variant", BadgeVariant.Outline);
        builder.AddComponentParameter(2, "Class", "scope-badge");
        // The badge body is passed as a RenderFragment lambda, which writes the localized text
        // whenever the badge renders its content.
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment) (content => content.AddContent(4, L["Settings_DeviceOnly"].Value)));
        builder.CloseComponent();
    }
}

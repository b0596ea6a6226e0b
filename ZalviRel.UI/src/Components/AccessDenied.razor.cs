/*
 * Renders a fixed access-denied message as a level-three heading followed by a paragraph, with
 * both texts taken from the injected localizer.
 */
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using ZalviRel.UI.Localization;

namespace ZalviRel.UI.Components;

public class AccessDenied : ComponentBase {
    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        // The sequence numbers are constants, so the renderer can match each element across
        // renders.
        builder.OpenElement(0, "h3");
        builder.AddContent(1, L["AccessDenied_Title"].Value);
        builder.CloseElement();
        builder.OpenElement(2, "p");
        builder.AddContent(3, L["AccessDenied_Text"].Value);
        builder.CloseElement();
    }
}

/*
 * A page at /not-found, rendered inside MainLayout, that shows a localized heading and
 * explanation. The browser title is built by passing the localized NotFound_Title into the
 * PageTitle_Format resource, so the format string decides where the page name appears.
 */
using ZalviRel.UI.Layout;
using ZalviRel.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages
{
    [Route("/not-found")]
    [Layout(typeof(MainLayout))]
    public class NotFound : ComponentBase
    {
        [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // Inner lookup resolves first; its text becomes the format argument of
            // PageTitle_Format.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
                title.AddContent(2, L["PageTitle_Format", L["NotFound_Title"].Value].Value)));
            builder.CloseComponent();

            builder.OpenElement(3, "h3");
            builder.AddContent(4, L["NotFound_Title"].Value);
            builder.CloseElement();

            builder.OpenElement(5, "p");
            builder.AddContent(6, L["NotFound_Text"].Value);
            builder.CloseElement();
        }
    }
}

/*
 * Only /archive routes here. Its heading and browser title come from the URL's first segment,
 * resolved with the same logic as the app bar's breadcrumb, so both always agree.
 */
using ZalviRel.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages
{
    /// <summary>
    /// Solange eine Abschnittsseite fehlt, steht aktive Navigation hier - sie bleibt kein Dead-End.
    /// Der Titel stammt aus den Nav-Schlüsseln der geteilten Tabelle.
    /// </summary>
    [Route("/archive")]
    public class Platzhalter : ComponentBase
    {
        [Inject] private IStringLocalizer<Strings> L { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;

        private string Title
        {
            get
            {
                // For "/archive?x=1" the relative path "archive?x=1" splits to "archive", which
                // maps to the localized Nav_Archive; an unmapped segment would be shown raw.
                var first = Navigation.ToBaseRelativePath(Navigation.Uri)
                    .Split('/', '?', '#')[0];
                return Sections.LabelKeyBySegment.TryGetValue(first, out var key)
                    ? L[key]
                    : first;
            }
        }

        /// <summary>
        /// Title is recomputed on each access, twice per render, from the current URI.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // Title becomes the argument of PageTitle_Format, the same pattern NotFound uses.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
                title.AddContent(2, L["PageTitle_Format", Title].Value)));
            builder.CloseComponent();

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "placeholder");
            builder.OpenElement(5, "h1");
            builder.AddContent(6, Title);
            builder.CloseElement();
            builder.OpenElement(7, "p");
            builder.AddContent(8, L["Placeholder_NotImplemented"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}

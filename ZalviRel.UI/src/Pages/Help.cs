/*
 * Renders the help page at /help as a localized header, an intro line and a column of cards about
 * the library root, storage, first steps, an optional gallery step and the viewer's keyboard
 * shortcuts. All visible text comes from the injected string localizer. The Portfolio service
 * decides whether the gallery card appears. Links to settings and the self-test appear only for
 * users who satisfy the "catalog-administration" policy. The shortcut card reads its rows from the
 * static AssetLightbox.Shortcuts list, so it stays in step with whatever that list contains.
 */
using ZalviRel.UI.Components.Gallery;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Platform;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Pages
{
    #pragma warning disable 1591

    /// <summary>
    /// The router maps the /help path to this component. No route parameters are declared, so the
    /// page renders the same for every visit apart from localization, authorization and
    /// Portfolio.IsAvailable.
    /// </summary>
    [Microsoft.AspNetCore.Components.RouteAttribute("/help")]
    public class Help : ComponentBase
    {
        /// <summary>
        /// Set by dependency injection before the first render, so BuildRenderTree can read
        /// IsAvailable without a null check; default! only silences the nullable warning until
        /// injection runs.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private PortfolioAvailability Portfolio { get; set; } = default!;
        /// <summary>
        /// Every piece of visible text goes through this localizer. It is keyed by the Strings
        /// marker type, so all lookups share one resource set. With the standard resource-based
        /// localizer, a missing key renders as the key name itself instead of throwing.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private IStringLocalizer<Strings> L { get; set; } = default!;
        /// <summary>
        /// Describes the whole page as a render tree. The integer first argument of each builder
        /// call is a sequence number that Blazor's diffing uses to match frames between renders.
        /// Each call site keeps a fixed, increasing number, so inserting content means giving it
        /// new numbers rather than renumbering the existing ones.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // PageTitle passes its child text to the head outlet as the browser tab title,
            // separately from the visible h1 below.
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
            // The title is built in two steps. The inner lookup resolves Nav_Help to plain text
            // via Value, and the outer lookup formats PageTitle_Format with that text as its first
            // argument. For example, a format of "{0} · Library" and a Nav_Help of "Help" would
            // give "Help · Library".
            __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(2, 
#nullable restore
#line (2,13)-(2,54) 9 "/repo/src/ZalviRel.UI/Pages/Help.razor"
L["PageTitle_Format", L["Nav_Help"].Value]

#line default
#line hidden
#nullable disable
                );
            }
            ));
            __builder.CloseComponent();
            // Literal whitespace between siblings is emitted as markup so the spacing between
            // inline elements matches the page's layout.
            __builder.AddMarkupContent(3, "\n\n");
            // Outer wrapper for every card on the page. It is closed only by the final
            // CloseElement at the end of the method, so any new card must be added before that
            // call.
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "admin-page detail-page");
            __builder.AddAttribute(6, "b-xe697zkmlj");
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "page-header");
            __builder.AddAttribute(9, "b-xe697zkmlj");
            // The h1 shows the bare Nav_Help string, while the tab title uses the formatted
            // version, so the two can differ.
            __builder.OpenElement(10, "h1");
            __builder.AddAttribute(11, "b-xe697zkmlj");
            __builder.AddContent(12, 
#nullable restore
#line (285,25)-(285,44) 16 "/repo/src/ZalviRel.UI/Pages/Help.razor"
L["Nav_Help"]

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(13, "\n\n    ");
            // Introductory text shown above all the cards, with no condition.
            __builder.OpenElement(14, "p");
            __builder.AddAttribute(15, "class", "form-hint");
            __builder.AddAttribute(16, "b-xe697zkmlj");
            __builder.AddContent(17, 
#nullable restore
#line (287,25)-(287,41) 18 "/repo/src/ZalviRel.UI/Pages/Help.razor"
L["Help_Intro"]

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(18, "\n\n    ");
            // First card, about the library root. All cards share the same structure: a BbCard
            // with the "max-w-xl" class, a header holding a title, then a content block holding a
            // help-text paragraph and optional links.
            __builder.OpenComponent<global::BlazorBlueprint.Components.BbCard>(19);
            // Class is passed as a component parameter, not an HTML attribute, so BbCard decides
            // where the width class ends up.
            __builder.AddComponentParameter(20, "Class", (object?)(
#nullable restore
#line (290,30)-(290,45) 20 "/repo/src/ZalviRel.UI/Pages/Help.razor"
                      "max-w-xl"

#line default
#line hidden
#nullable disable
            ));
            // ChildContent is a RenderFragment delegate, so the card's inner markup is built when
            // BbCard renders it, not at this point. Sequence numbers inside the lambda continue
            // the outer count so that every call site stays unique.
            __builder.AddAttribute(21, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                // Header and title are nested components, each with its own ChildContent fragment.
                // That nesting is why the builder parameter changes name at each level.
                __builder2.OpenComponent<global::BlazorBlueprint.Components.BbCardHeader>(22);
                __builder2.AddAttribute(23, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<global::BlazorBlueprint.Components.BbCardTitle>(24);
                    __builder3.AddAttribute(25, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(26, 
#nullable restore
#line (292,22)-(292,51) 20 "/repo/src/ZalviRel.UI/Pages/Help.razor"
L["Help_LibraryRootTitle"]

#line default
#line hidden
#nullable disable
                        );
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(27, "\n        ");
                // Body of the library-root card: an explanatory paragraph followed by an
                // admin-only link.
                __builder2.OpenComponent<global::BlazorBlueprint.Components.BbCardContent>(28);
                __builder2.AddAttribute(29, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenElement(30, "p");
                    __builder3.AddAttribute(31, "class", "help-text");
                    __builder3.AddAttribute(32, "b-xe697zkmlj");
                    __builder3.AddContent(33, 
#nullable restore
#line (296,37)-(296,59) 22 "/repo/src/ZalviRel.UI/Pages/Help.razor"
L["Help_LibraryRootText"]

#line default
#line hidden
#nullable disable
                    );
                    __builder3.CloseElement();
                    // The markup whitespace sits outside the AuthorizeView, so it is emitted even
                    // when the link itself is hidden.
                    __builder3.AddMarkupContent(34, "\n\n            ");
                    // AuthorizeView renders its ChildContent only when the current user satisfies
                    // the named policy. Unauthorized users see the paragraph with no link, and
                    // while authentication state is still loading, nothing is shown for this slot.
                    __builder3.OpenComponent<global::Microsoft.AspNetCore.Components.Authorization.AuthorizeView>(35);
                    // The policy name must match one registered with the authorization services.
                    // An unregistered name makes the authorization check fail at render time
                    // rather than silently hiding the link.
                    __builder3.AddComponentParameter(36, "Policy", (object?)(
#nullable restore
#line (298,42)-(298,97) 23 "/repo/src/ZalviRel.UI/Pages/Help.razor"
"catalog-administration"

#line default
#line hidden
#nullable disable
                    ));
                    // With a policy-based AuthorizeView, ChildContent is a
                    // RenderFragment<AuthenticationState>. That is why the lambda first takes the
                    // state and then returns the builder callback.
                    __builder3.AddAttribute(37, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((auth) => (__builder4) => {
                        __builder4.OpenElement(38, "a");
                        __builder4.AddAttribute(39, "class", "help-link");
                        // The link is relative. From /help with a root base URI it resolves to
                        // /settings/library, but a different base href in the host page would
                        // change the target.
                        __builder4.AddAttribute(40, "href", "settings/library");
                        __builder4.AddAttribute(41, "b-xe697zkmlj");
                        __builder4.AddContent(42, 
#nullable restore
#line (299,45)-(299,65) 25 "/repo/src/ZalviRel.UI/Pages/Help.razor"
L["Nav_Settings"]

#line default
#line hidden
#nullable disable
                        );
                        __builder4.CloseElement();
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            // Closes the library-root card. The storage card that follows repeats the same
            // structure with its own sequence numbers.
            __builder.CloseComponent();
            __builder.AddMarkupContent(43, "\n\n    ");
            // Storage card. Its admin-only block holds two links instead of one.
            __builder.OpenComponent<global::BlazorBlueprint.Components.BbCard>(44);
            __builder.AddComponentParameter(45, "Class", (object?)(
#nullable restore
#line (304,30)-(304,45) 29 "/repo/src/ZalviRel.UI/Pages/Help.razor"
                      "max-w-xl"

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(46, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::BlazorBlueprint.Components.BbCardHeader>(47);
                __builder2.AddAttribute(48, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<global::BlazorBlueprint.Components.BbCardTitle>(49);
                    __builder3.AddAttribute(50, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(51, 
#nullable restore
#line (306,22)-(306,43) 31 "/repo/src/ZalviRel.UI/Pages/Help.razor"
L["Help_StorageTitle"]

#line default
#line hidden
#nullable disable
                        );
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(52, "\n        ");
                __builder2.OpenComponent<global::BlazorBlueprint.Components.BbCardContent>(53);
                __builder2.AddAttribute(54, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenElement(55, "p");
                    __builder3.AddAttribute(56, "class", "help-text");
                    __builder3.AddAttribute(57, "b-xe697zkmlj");
                    __builder3.AddContent(58, 
#nullable restore
#line (310,37)-(310,55) 33 "/repo/src/ZalviRel.UI/Pages/Help.razor"
L["Help_StorageText"]

#line default
#line hidden
#nullable disable
                    );
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(59, "\n            ");
                    // Guards both storage links together, so a user who fails the policy sees
                    // neither the backup settings link nor the self-test link.
                    __builder3.OpenComponent<global::Microsoft.AspNetCore.Components.Authorization.AuthorizeView>(60);
                    __builder3.AddComponentParameter(61, "Policy", (object?)(
#nullable restore
#line (312,42)-(312,97) 34 "/repo/src/ZalviRel.UI/Pages/Help.razor"
"catalog-administration"

#line default
#line hidden
#nullable disable
                    ));
                    // Both links live inside one authorized fragment. The whitespace between them
                    // is therefore emitted only for authorized users.
                    __builder3.AddAttribute(62, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((auth) => (__builder4) => {
                        __builder4.OpenElement(63, "a");
                        __builder4.AddAttribute(64, "class", "help-link");
                        __builder4.AddAttribute(65, "href", "settings/backup");
                        __builder4.AddAttribute(66, "b-xe697zkmlj");
                        __builder4.AddContent(67, 
#nullable restore
#line (313,45)-(313,65) 36 "/repo/src/ZalviRel.UI/Pages/Help.razor"
L["Nav_Settings"]

#line default
#line hidden
#nullable disable
                        );
                        __builder4.CloseElement();
                        __builder4.AddMarkupContent(68, "\n                ");
                        __builder4.OpenElement(69, "a");
                        __builder4.AddAttribute(70, "class", "help-link");
                        // The self-test link is labelled with SelfTest_Title rather than a Nav_
                        // key, so its text follows that page's own title string.
                        __builder4.AddAttribute(71, "href", "selftest");
                        __builder4.AddAttribute(72, "b-xe697zkmlj");
                        __builder4.AddContent(73, 
#nullable restore
#line (314,26)-(314,49) 38 "/repo/src/ZalviRel.UI/Pages/Help.razor"
L["SelfTest_Title"]

#line default
#line hidden
#nullable disable
                        );
                        __builder4.CloseElement();
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(74, "\n\n    ");
            // First-steps card. Its ingest link sits outside any AuthorizeView, so every visitor
            // sees it.
            __builder.OpenComponent<global::BlazorBlueprint.Components.BbCard>(75);
            __builder.AddComponentParameter(76, "Class", (object?)(
#nullable restore
#line (320,30)-(320,45) 43 "/repo/src/ZalviRel.UI/Pages/Help.razor"
                      "max-w-xl"

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(77, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::BlazorBlueprint.Components.BbCardHeader>(78);
                __builder2.AddAttribute(79, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<global::BlazorBlueprint.Components.BbCardTitle>(80);
                    __builder3.AddAttribute(81, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(82, 
#nullable restore
#line (322,22)-(322,47) 45 "/repo/src/ZalviRel.UI/Pages/Help.razor"
L["Help_FirstCardTitle"]

#line default
#line hidden
#nullable disable
                        );
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(83, "\n        ");
                __builder2.OpenComponent<global::BlazorBlueprint.Components.BbCardContent>(84);
                __builder2.AddAttribute(85, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenElement(86, "p");
                    __builder3.AddAttribute(87, "class", "help-text");
                    __builder3.AddAttribute(88, "b-xe697zkmlj");
                    __builder3.AddContent(89, 
#nullable restore
#line (326,37)-(326,59) 47 "/repo/src/ZalviRel.UI/Pages/Help.razor"
L["Help_FirstCardText"]

#line default
#line hidden
#nullable disable
                    );
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(90, "\n            ");
                    // The link is built directly in the card content with no policy check, unlike
                    // the settings links above.
                    __builder3.OpenElement(91, "a");
                    __builder3.AddAttribute(92, "class", "help-link");
                    __builder3.AddAttribute(93, "href", "ingest");
                    __builder3.AddAttribute(94, "b-xe697zkmlj");
                    __builder3.AddContent(95, 
#nullable restore
#line (327,45)-(327,62) 49 "/repo/src/ZalviRel.UI/Pages/Help.razor"
L["Nav_Ingest"]

#line default
#line hidden
#nullable disable
                    );
                    __builder3.CloseElement();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            // Closes the first-steps card. The conditional gallery card is the only one that may
            // come between it and the shortcuts card.
            __builder.CloseComponent();
#nullable restore
#line 331 "/repo/src/ZalviRel.UI/Pages/Help.razor"
            // The gallery card exists only while Portfolio.IsAvailable is true at render time.
            // When it is false, its frames, sequence numbers 96 to 116, are simply absent, and the
            // shortcuts card follows the first-steps card directly.
            if (Portfolio.IsAvailable) {

#line default
#line hidden
#nullable disable
                __builder.OpenComponent<global::BlazorBlueprint.Components.BbCard>(96);
                __builder.AddComponentParameter(97, "Class", (object?)(
#nullable restore
#line (332,34)-(332,49) 52 "/repo/src/ZalviRel.UI/Pages/Help.razor"
                          "max-w-xl"

#line default
#line hidden
#nullable disable
                ));
                // Same card structure as the others, with the child content built inside the
                // conditional branch.
                __builder.AddAttribute(98, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                    __builder2.OpenComponent<global::BlazorBlueprint.Components.BbCardHeader>(99);
                    __builder2.AddAttribute(100, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.OpenComponent<global::BlazorBlueprint.Components.BbCardTitle>(101);
                        __builder3.AddAttribute(102, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            __builder4.AddContent(103, 
#nullable restore
#line (334,26)-(334,54) 54 "/repo/src/ZalviRel.UI/Pages/Help.razor"
L["Help_FirstGalleryTitle"]

#line default
#line hidden
#nullable disable
                            );
                        }
                        ));
                        __builder3.CloseComponent();
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(104, "\n            ");
                    __builder2.OpenComponent<global::BlazorBlueprint.Components.BbCardContent>(105);
                    __builder2.AddAttribute(106, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.OpenElement(107, "p");
                        __builder3.AddAttribute(108, "class", "help-text");
                        __builder3.AddAttribute(109, "b-xe697zkmlj");
                        __builder3.AddContent(110, 
#nullable restore
#line (338,41)-(338,64) 57 "/repo/src/ZalviRel.UI/Pages/Help.razor"
L["Help_FirstGalleryText"]

#line default
#line hidden
#nullable disable
                        );
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(111, "\n                ");
                        __builder3.OpenElement(112, "a");
                        __builder3.AddAttribute(113, "class", "help-link");
                        // Points to the collections page, which is only mentioned here when the
                        // portfolio feature reports itself available.
                        __builder3.AddAttribute(114, "href", "collections");
                        __builder3.AddAttribute(115, "b-xe697zkmlj");
                        __builder3.AddContent(116, 
#nullable restore
#line (339,45)-(339,67) 59 "/repo/src/ZalviRel.UI/Pages/Help.razor"
L["Nav_Collections"]

#line default
#line hidden
#nullable disable
                        );
                        __builder3.CloseElement();
                    }
                    ));
                    __builder2.CloseComponent();
                }
                ));
                __builder.CloseComponent();
#nullable restore
#line 342 "/repo/src/ZalviRel.UI/Pages/Help.razor"
            }

#line default
#line hidden
#nullable disable
            // Shortcuts card, rendered unconditionally after the optional gallery card.
            __builder.OpenComponent<global::BlazorBlueprint.Components.BbCard>(117);
            __builder.AddComponentParameter(118, "Class", (object?)(
#nullable restore
#line (345,30)-(345,45) 63 "/repo/src/ZalviRel.UI/Pages/Help.razor"
                      "max-w-xl"

#line default
#line hidden
#nullable disable
            ));
            __builder.AddAttribute(119, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<global::BlazorBlueprint.Components.BbCardHeader>(120);
                __builder2.AddAttribute(121, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<global::BlazorBlueprint.Components.BbCardTitle>(122);
                    __builder3.AddAttribute(123, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddContent(124, 
#nullable restore
#line (347,22)-(347,53) 65 "/repo/src/ZalviRel.UI/Pages/Help.razor"
L["Viewer_ShortcutsTitle"]

#line default
#line hidden
#nullable disable
                        );
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(125, "\n        ");
                __builder2.OpenComponent<global::BlazorBlueprint.Components.BbCardContent>(126);
                __builder2.AddAttribute(127, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenElement(128, "p");
                    __builder3.AddAttribute(129, "class", "help-text");
                    __builder3.AddAttribute(130, "b-xe697zkmlj");
                    __builder3.AddContent(131, 
#nullable restore
#line (351,37)-(351,63) 67 "/repo/src/ZalviRel.UI/Pages/Help.razor"
L["Help_ShortcutsText"]

#line default
#line hidden
#nullable disable
                    );
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(132, "\n\n            ");
                    // A definition list pairs each key combination with its description. If
                    // AssetLightbox.Shortcuts is empty, the list renders with no entries.
                    __builder3.OpenElement(133, "dl");
                    __builder3.AddAttribute(134, "class", "help-shortcuts");
                    __builder3.AddAttribute(135, "b-xe697zkmlj");
#nullable restore
#line (353,28)-(353,82) 69 "/repo/src/ZalviRel.UI/Pages/Help.razor"
                // The shortcut rows come straight from the lightbox's static list, so adding or
                // removing a shortcut there changes this page with no edit here. The rows appear
                // in the list's own order.
                foreach (var shortcut in AssetLightbox.Shortcuts)
                {

#line default
#line hidden
#nullable disable
                        // Each loop pass reuses sequence numbers 136 to 144. Blazor matches
                        // repeated frames by position, so reordering the source list re-renders
                        // rows rather than moving them.
                        __builder3.OpenElement(136, "dt");
                        __builder3.AddAttribute(137, "b-xe697zkmlj");
                        __builder3.OpenElement(138, "kbd");
                        __builder3.AddAttribute(139, "b-xe697zkmlj");
                        __builder3.AddContent(140, 
#nullable restore
#line (355,27)-(355,50) 71 "/repo/src/ZalviRel.UI/Pages/Help.razor"
shortcut.Display

#line default
#line hidden
#nullable disable
                        );
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(141, "\n                    ");
                        // The description is looked up by the shortcut's LabelKey. A key missing
                        // from the resources shows up here as the raw key text.
                        __builder3.OpenElement(142, "dd");
                        __builder3.AddAttribute(143, "b-xe697zkmlj");
                        __builder3.AddContent(144, 
#nullable restore
#line (356,24)-(356,55) 73 "/repo/src/ZalviRel.UI/Pages/Help.razor"
L[shortcut.LabelKey]

#line default
#line hidden
#nullable disable
                        );
                        __builder3.CloseElement();
#nullable restore
#line 357 "/repo/src/ZalviRel.UI/Pages/Help.razor"
                }

#line default
#line hidden
#nullable disable
                    // Closes the dl once the loop has finished, so every dt/dd pair sits inside
                    // the same list.
                    __builder3.CloseElement();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
            // Closes the outer page wrapper opened at the top of the method. The Open and Close
            // calls must stay balanced, or the render tree is malformed.
            __builder.CloseElement();
        }
    }
}
#pragma warning restore 1591

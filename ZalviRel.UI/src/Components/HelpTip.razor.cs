/*
 * Wraps a trigger in a tooltip whose popup shows Text. When no ChildContent is given, the trigger
 * is a 16-pixel info icon that also carries Text as its accessible label. When ChildContent is
 * given, that content is the trigger instead.
 */
using JetBrains.Annotations;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZalviRel.UI.Components;

[UsedImplicitly]
public class HelpTip : ComponentBase {
    [Parameter]
    [EditorRequired]
    public string Text { get; set; } = string.Empty;

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenComponent<BbTooltip>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment) (tooltip => {
            tooltip.OpenComponent<BbTooltipTrigger>(2);
            // AsChild is true only when ChildContent is supplied, which matches the branch below
            // that chooses between the icon and that content.
            tooltip.AddComponentParameter(3, "AsChild", ChildContent is not null);
            tooltip.AddComponentParameter(4, "Class", "help-tip");
            tooltip.AddComponentParameter(5, "ChildContent", (RenderFragment) (trigger => {
                if (ChildContent is null) {
                    trigger.OpenComponent<LucideIcon>(6);
                    trigger.AddComponentParameter(7, "Name", "info");
                    trigger.AddComponentParameter(8, "Size", 16);
                    // The icon has no visible text beside it, so Text doubles as its aria label
                    // and a screen reader can announce the tip.
                    trigger.AddComponentParameter(9, "AriaLabel", Text);
                    trigger.CloseComponent();
                    // Returning here leaves the icon as the only content of the trigger.
                    return;
                }

                trigger.AddContent(10, ChildContent);
            }));
            tooltip.CloseComponent();

            tooltip.OpenComponent<BbTooltipContent>(11);
            tooltip.AddComponentParameter(12, "ChildContent", (RenderFragment) (content => content.AddContent(13, Text)));
            tooltip.CloseComponent();
        }));
        builder.CloseComponent();
    }
}

/*
 * Draws an accessible progress bar. It is an outer element with role progressbar and aria values
 * from 0 to 100, holding an inner fill whose width is the same percentage. Percent is computed
 * once per render, so the aria value and the fill width always agree.
 */
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZalviRel.UI.Components;

public class ProgressBar : ComponentBase {
    [Parameter]
    [EditorRequired]
    public long Done { get; set; }

    [Parameter]
    [EditorRequired]
    public long Total { get; set; }

    [Parameter]
    public string? ValueText { get; set; }

    [Parameter]
    [EditorRequired]
    public string Label { get; set; } = string.Empty;

    private string Percent {
        get {
            // A zero or negative Total yields 0 instead of dividing by zero.
            if (Total <= 0) {
                return "0";
            }

            // Multiplying by 100d switches to double before the division, so the long values are
            // not truncated. For example, Done 1 of Total 3 gives 33.33, which is written as 33,
            // and Done 150 of 100 is clamped to 100.
            return System.Math.Clamp(Done * 100d / Total, 0d, 100d).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        var percent = Percent;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "capacity-bar");
        builder.AddAttribute(2, "role", "progressbar");
        builder.AddAttribute(3, "aria-label", Label);
        builder.AddAttribute(4, "aria-valuemin", "0");
        builder.AddAttribute(5, "aria-valuemax", "100");
        builder.AddAttribute(6, "aria-valuenow", percent);
        builder.AddAttribute(7, "aria-valuetext", ValueText);
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "capacity-bar-fill");
        builder.AddAttribute(10, "style", "width: " + percent + "%");
        builder.AddAttribute(11, "aria-hidden", "true");
        builder.CloseElement();
        builder.CloseElement();
    }
}

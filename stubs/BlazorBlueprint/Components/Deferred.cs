// Stands in for the BlazorBlueprint component library, which the NuGet registry does not serve.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BlazorBlueprint.Components;

/// <summary>
/// Renders its content after the components placed before it have taken their parameters, so
/// the grid's table reads the columns as they are in the same render.
/// </summary>
internal sealed class Deferred : ComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>The content, wrapped so it renders after what comes before it.</summary>
    public static RenderFragment Of(RenderFragment content) => builder =>
    {
        builder.OpenComponent<Deferred>(0);
        builder.AddComponentParameter(1, nameof(ChildContent), content);
        builder.CloseComponent();
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddContent(0, ChildContent);
}

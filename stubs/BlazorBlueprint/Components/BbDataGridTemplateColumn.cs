// Stands in for the BlazorBlueprint component library, which the NuGet registry does not serve.
using Microsoft.AspNetCore.Components;

namespace BlazorBlueprint.Components;

/// <summary>A column whose cells come from a template: CellTemplate, or ChildContent.</summary>
public sealed class BbDataGridTemplateColumn<TItem> : BbDataGridColumn<TItem>
{
    [Parameter] public string? Width { get; set; }
    [Parameter] public RenderFragment<TItem>? CellTemplate { get; set; }
    [Parameter] public RenderFragment<TItem>? ChildContent { get; set; }

    internal override string? ColumnWidth => Width;

    internal override RenderFragment Cell(TItem item) => (CellTemplate ?? ChildContent)?.Invoke(item) ?? (_ => { });
}

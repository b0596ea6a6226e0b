// Stands in for the BlazorBlueprint component library, which the NuGet registry does not serve.
using Microsoft.AspNetCore.Components;

namespace BlazorBlueprint.Components;

/// <summary>
/// A column of <see cref="BbDataGrid{TItem}"/>. It renders nothing itself: it joins the grid
/// that cascades to it, and the grid draws its header and cells.
/// </summary>
public abstract class BbDataGridColumn<TItem> : ComponentBase, IDisposable
{
    [CascadingParameter] private BbDataGrid<TItem>? Grid { get; set; }

    [Parameter] public string? Title { get; set; }

    /// <summary>The cell of one item.</summary>
    internal abstract RenderFragment Cell(TItem item);

    /// <summary>The value the column sorts by; null when it does not sort.</summary>
    internal virtual Func<TItem, object?>? SortKey => null;

    /// <summary>The column's width as CSS, if given.</summary>
    internal virtual string? ColumnWidth => null;

    protected override void OnInitialized() => Grid?.AddColumn(this);

    public void Dispose() => Grid?.RemoveColumn(this);
}

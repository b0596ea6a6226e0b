// Stands in for the BlazorBlueprint component library, which the NuGet registry does not serve.
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;

namespace BlazorBlueprint.Components;

/// <summary>A column that shows one property of each item, formatted with Format when given.</summary>
public sealed class BbDataGridPropertyColumn<TItem, TProp> : BbDataGridColumn<TItem>
{
    private Expression<Func<TItem, TProp>>? _compiledFrom;
    private Func<TItem, TProp>? _getter;

    [Parameter, EditorRequired] public Expression<Func<TItem, TProp>> Property { get; set; } = default!;
    [Parameter] public bool Sortable { get; set; }
    [Parameter] public string? Format { get; set; }
    [Parameter] public RenderFragment<TItem>? CellTemplate { get; set; }

    private Func<TItem, TProp> Getter
    {
        get
        {
            if (!ReferenceEquals(_compiledFrom, Property))
            {
                _getter = Property.Compile();
                _compiledFrom = Property;
            }
            return _getter!;
        }
    }

    internal override Func<TItem, object?>? SortKey => Sortable ? item => Getter(item) : null;

    internal override RenderFragment Cell(TItem item) => CellTemplate is not null
        ? CellTemplate(item)
        : builder => builder.AddContent(0, Text(Getter(item)));

    private string? Text(TProp value) => value is IFormattable formattable && Format is not null
        ? formattable.ToString(Format, CultureInfo.CurrentCulture)
        : value?.ToString();
}

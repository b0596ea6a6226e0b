// Stands in for the BlazorBlueprint component library, which the NuGet registry does not serve.
using Microsoft.AspNetCore.Components;

namespace BlazorBlueprint.Components;

/// <summary>A data grid row's click, and whether it began on a button, link or field in the row
/// (wwwroot/blueprint.js).</summary>
public sealed class BbRowClickEventArgs : EventArgs
{
    public bool Interactive { get; set; }
}

[EventHandler("onbbrowclick", typeof(BbRowClickEventArgs), enableStopPropagation: true, enablePreventDefault: true)]
public static class EventHandlers;

// Stands in for the BlazorBlueprint component library, which the NuGet registry does not serve.
// A click on a button, link or field inside a data grid's row belongs to that element alone: the
// row's own click is told so and leaves it be.
Blazor.registerCustomEventType("bbrowclick", {
    browserEventName: "click",
    createEventArgs: event => ({ interactive: !!event.target.closest("a, button, input, select, textarea, label") })
});

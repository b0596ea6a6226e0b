// Stands in for the BlazorBlueprint component library, which the NuGet registry does not serve.
using Microsoft.AspNetCore.Components;

namespace BlazorBlueprint.Components;

/// <summary>Where overlays would be lifted to; the toasts and dialogs here render in their providers, so it renders nothing.</summary>
public sealed class BbPortalHost : ComponentBase;

using ZalviRel.UI.Components;
using ZalviRel.UI.Layout;
using Microsoft.AspNetCore.Components;

namespace ZalviRel.UI.Pages;

/// <summary>
/// The page shown when a route is not allowed for the visitor.
/// </summary>
[Route("/access-denied")]
[Layout(typeof(MainLayout))]
public partial class AccessDeniedPage
{
}

/*
 * Shows a loading state with an optional Label and injects localized strings for its markup.
 */
using ZalviRel.UI.Localization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Components;

public partial class LoadingIndicator : ComponentBase
{
    [Parameter]
    public string? Label { get; set; }

    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = default!;
}

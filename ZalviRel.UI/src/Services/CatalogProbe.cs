using BlazorBlueprint.Components;
using Microsoft.Extensions.Localization;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.UI.Localization;

namespace ZalviRel.UI.Services;

/// <summary>
/// Asks the catalog for one of its settings before a screen loads values from it; when the
/// catalog does not answer, the operator is told once, and the screen shows only what lives on
/// this machine.
/// </summary>
public sealed class CatalogProbe(ISettingsRepository settings)
{
    /// <summary>True when the catalog answers; false when it could not be reached and the operator has been told so.</summary>
    public async Task<bool> SufficientOrReportsAsync(DialogService dialogs, IStringLocalizer<Strings> localizer)
    {
        try
        {
            await settings.GetValueAsync("LibraryFolderPattern");
            return true;
        }
        catch (HttpRequestException)
        {
            await dialogs.ConfirmAsync(localizer["Catalog_UnreachableTitle"], localizer["Catalog_UnreachableText"],
                new ConfirmDialogOptions { ConfirmText = localizer["Action_Close"] });
            return false;
        }
    }
}

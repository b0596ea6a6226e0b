using BlazorBlueprint.Components;
using ZalviRel.Core.Models.Assets;
using ZalviRel.UI.Localization;
using ZalviRel.UI.Services.Hosting;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace ZalviRel.UI.Components.Lightroom;

/// <summary>Dialog body that previews inaccessible Lightroom candidates.</summary>
public partial class LightroomRemovalsDialog : ComponentBase
{
    /// <summary>
    /// Caps how many tiles the grid renders; the markup shows only the first 48 photos and a hint
    /// counting the rest, e.g. 60 photos give 48 tiles and "12 more".
    /// </summary>
    private const int MaxTiles = 48;

    /// <summary>Cascaded reference used to close the dialog.</summary>
    [CascadingParameter]
    public IDialogReference? Dialog { get; set; }

    /// <summary>The assets to preview.</summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<Asset> Photos { get; set; } = [];

    [Inject]
    private IStringLocalizer<Strings> L { get; set; } = default!;

    /// <summary>
    /// Thumbnail URLs are looked up by the asset's hash, not its file path, since the catalog's
    /// file is no longer reachable.
    /// </summary>
    [Inject]
    private IThumbnailUrlProvider ThumbnailUrls { get; set; } = default!;

    /// <summary>Cancels the dialog.</summary>
    private Task KeepAsync() => Dialog?.CancelAsync() ?? Task.CompletedTask;

    /// <summary>Closes the dialog with an OK result.</summary>
    private Task TrashAsync() => Dialog?.CloseAsync(DialogResult.Ok()) ?? Task.CompletedTask;
}

using ZalviRel.Core.Models.Shootings;

namespace ZalviRel.Editors.Lightroom.Catalogs;

public sealed partial class LightroomCatalogBackup
{
    /// <summary>The shooting's folder, under the library root that holds its files.</summary>
    private static async Task<string?> FolderAsync(IServiceProvider services, Shooting shooting, CancellationToken cancellationToken) =>
        (await LightroomEditingService.PlaceAsync(services, shooting, cancellationToken)).Folder;
}

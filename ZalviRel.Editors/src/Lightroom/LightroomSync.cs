using ZalviRel.Core.Catalog;
using ZalviRel.Core.Configuration;
using ZalviRel.Core.Editing.Lightroom;
using ZalviRel.Core.Ingest.Files;
using ZalviRel.Interfaces.Repositories;
using ZalviRel.Interfaces.Repositories.Assets;
using Microsoft.Extensions.DependencyInjection;

namespace ZalviRel.Editors.Lightroom;

/// <summary>
/// Keeps the shootings' Lightroom catalogs in step with the studio.
/// </summary>
public sealed partial class LightroomSync
{
    /// <summary>
    /// The catalog recorded for a shooting: the one in the Lightroom folder of the shooting's folder,
    /// under the library root that holds its files. Null when the shooting or its catalog is not there.
    /// </summary>
    internal static async Task<string?> CatalogOfAsync(IServiceProvider services, Guid shootingId, CancellationToken cancellationToken)
    {
        if (await services.GetRequiredService<IShootingRepository>().GetByIdAsync(shootingId, cancellationToken) is not { } shooting)
        {
            return null;
        }

        var assets = await services.GetRequiredService<IAssetRepository>()
            .QueryAsync(new AssetQuery { ShootingId = shootingId }, cancellationToken);
        var roots = await services.GetRequiredService<ISettingsRepository>().GetLibraryRootsAsync(cancellationToken);
        var root = LibraryRoots.Of(roots, assets.Select(asset => asset.RelativePath));
        var folder = Path.Combine(root,
            LibraryPathBuilder.ShootingRelativeFolder(assets, shooting).Replace('/', Path.DirectorySeparatorChar));
        return LightroomCatalogFolder.Find(folder);
    }
}

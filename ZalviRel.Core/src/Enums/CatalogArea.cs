/*
 * Areas of the catalog, from clients through to render orders.
 */
namespace ZalviRel.Core.Enums;

public enum CatalogArea
{
    Clients,
    Projects,
    Shootings,
    Assets,
    Collections,
    Uploads,
    Work,
    Materials,
    RenderOrders
}

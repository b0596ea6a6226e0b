/*
 * Outcomes of a catalog transfer. Transferred is 0, which makes it the enum's default value.
 */
namespace ZalviRel.Core.Catalog;

public enum CatalogTransfer
{
    Transferred,
    NotFound,
    NotPermitted,
    NotAMember
}

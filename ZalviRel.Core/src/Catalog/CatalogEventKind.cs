using ZalviRel.Core.Enums.Accounts;

namespace ZalviRel.Core.Catalog;

/// <summary>
/// Kinds of change the catalog announces to listeners.
/// </summary>
public enum CatalogEventKind
{
    /// <summary>
    /// Something changed within one catalog area.
    /// </summary>
    Area,

    /// <summary>
    /// A delivered collection was republished with changes — the client's
    /// next visit shows them; recipients get the mail, not this.
    /// </summary>
    CollectionRepublished
}

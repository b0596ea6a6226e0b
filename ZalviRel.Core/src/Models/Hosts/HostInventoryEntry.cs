namespace ZalviRel.Core.Models.Hosts;

/// <summary>
/// A catalog host together with the number of shootings on it.
/// </summary>
public sealed record HostInventoryEntry(CatalogHost Host, int ShootingCount);

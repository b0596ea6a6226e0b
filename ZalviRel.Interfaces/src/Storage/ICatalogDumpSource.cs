namespace ZalviRel.Interfaces.Storage;

/// <summary>
/// The authoritative-copy source: a restorable dump of the catalog.
/// </summary>
public interface ICatalogDumpSource
{
    /// <summary>
    /// A consistent dump written to the exact <paramref name="targetPath"/> — a path the Archive chose
    /// next to an object it already holds and may write — or <c>false</c> when no catalog exists yet.
    /// The host never names a destination.
    /// </summary>
    Task<bool> TryWriteDumpAsync(string targetPath, CancellationToken cancellationToken = default);
}

/*
 * Catalog dump source that writes nothing and always reports false, whatever target path it is
 * given.
 */
using ZalviRel.Interfaces.Storage;

namespace ZalviRel.Ingest.Fallbacks;

public sealed class NullCatalogDumpSource : ICatalogDumpSource
{
    public Task<bool> TryWriteDumpAsync(string targetPath, CancellationToken cancellationToken = default) =>
        Task.FromResult(false);
}

using ZalviRel.CatalogClient.Http;
using ZalviRel.Core.Storage;
using ZalviRel.Interfaces.Storage;

namespace ZalviRel.CatalogClient.Services;

/// <summary>
/// Fetches the server's catalog dump over HTTP instead of copying a database file a network
/// share was never going to reach. The onboarding wizard takes whichever source the
/// environment supports, and this one is what exists once the catalog is a service.
/// </summary>
public sealed class ApiCatalogDumpSource(CatalogHttpClient client) : ICatalogDumpSource
{
    public async Task<bool> TryWriteDumpAsync(string targetPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);

        // The dump is written beside the target, and only the final move publishes it, so
        // targetPath never holds a half-written file.
        var partial = targetPath + ".part";
        // A failure opening the stream happens before any partial file exists, so there is nothing
        // to clean up.
        using var response = await client.StreamAsync("dump", cancellationToken);

        try
        {
            // The file is closed before the move, so the rename never meets an open handle.
            await using (var target = File.Create(partial))
            {
                await response.Content.CopyToAsync(target, cancellationToken);
            }

            File.Move(partial, targetPath, overwrite: true);
            return true;
        }
        catch
        {
            // Any failure, cancellation included, removes the partial file and rethrows the
            // original exception.
            FileCleanup.TryDelete(partial);
            throw;
        }
    }
}

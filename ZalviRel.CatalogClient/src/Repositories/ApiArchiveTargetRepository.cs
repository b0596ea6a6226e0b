/*
 * Maps each archive-target call to one request under the archive-targets route of the catalog
 * server, passing the cancellation token through, with no caching or reshaping of the data on this
 * side.
 */
using ZalviRel.CatalogClient.Http;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Repositories;

namespace ZalviRel.CatalogClient.Repositories;

/// <summary>
/// <see cref="IArchiveTargetRepository"/> against the catalog server.
/// </summary>
public sealed class ApiArchiveTargetRepository : IArchiveTargetRepository
{
   CatalogHttpClient _client;

   public ApiArchiveTargetRepository(CatalogHttpClient client)
   {
      _client = client;
   }

   /// <inheritdoc />
   public async Task<IReadOnlyList<ArchiveTarget>> GetAllAsync(
      CancellationToken cancellationToken = default)
   {
      // The list is deserialized as a List and handed back as IReadOnlyList; no filtering or
      // sorting happens here.
      return await _client.GetAsync<List<ArchiveTarget>>("archive-targets", cancellationToken);
   }

   /// <inheritdoc />
   public async Task<ArchiveTarget> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
   {
      return await _client.GetOrNullAsync<ArchiveTarget>($"archive-targets/{id}", cancellationToken);
   }

   /// <inheritdoc />
   public async Task<IReadOnlyList<Shooting>> GetArchivedShootingsAsync(Guid targetId,
      CancellationToken cancellationToken = default)
   {
      return await _client.GetAsync<List<Shooting>>($"archive-targets/{targetId}/shootings", cancellationToken);
   }

   /// <inheritdoc />
   public Task UpsertAsync(ArchiveTarget target, CancellationToken cancellationToken = default)
   {
      ArgumentNullException.ThrowIfNull(target);

      // A PUT to the target's own Id makes this an upsert keyed by the Id the caller supplies; the
      // request task is returned without being awaited here.
      return _client.SendAsync(HttpMethod.Put, $"archive-targets/{target.Id}", target, cancellationToken);
   }
}

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Enums.Materials;
using ZalviRel.Core.Materials;
using ZalviRel.Core.Models.Materials;
using ZalviRel.CatalogClient.Http;
using ZalviRel.Interfaces.Repositories;

namespace ZalviRel.CatalogClient.Repositories.Materials;

/// <summary>
/// The host-side catalog for materials — the rows that point at a storage backend and the recycle bin they are trashed to. It reaches
/// the catalog host over HTTP, since a host has no database of its own. Declared away: purging rows trashed before a cutoff, which the
/// recycle-bin cleanup does on the catalog host.
/// </summary>
public sealed class ApiMaterialRepository : IMaterialRepository
{
    private CatalogHttpClient _catalog;
    private ICatalogNotifier? _notifier;

    /// <summary>
    /// The notifier is optional; without one, material changes are still sent but not announced
    /// locally.
    /// </summary>
    public ApiMaterialRepository(CatalogHttpClient catalog, ICatalogNotifier? notifier = null)
    {
        _catalog = catalog;
        _notifier = notifier;
    }

    public async Task<IReadOnlyList<Material>> GetAllAsync(bool includeTrashed = false, CancellationToken cancellationToken = default)
        => await _catalog.GetAsync<List<Material>>(includeTrashed ? "materials?includeTrashed=true" : "materials", cancellationToken).ConfigureAwait(false);

    public Task<Material?> GetByHashAsync(MaterialKind kind, string contentHash, CancellationToken cancellationToken = default)
        => _catalog.GetOrNullAsync<Material>($"materials/by-hash/{kind}/{Uri.EscapeDataString(contentHash)}", cancellationToken);

    public async Task<Material> AddAsync(Material material, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(material);
        var added = await _catalog.PostAsync<Material, Material>("materials", material, cancellationToken).ConfigureAwait(false);
        _notifier?.Notify(CatalogArea.Materials);
        return added;
    }

    public async Task TrashAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Trash and restore return no body; any non-success status throws before the notification
        // below.
        await _catalog.SendAsync(System.Net.Http.HttpMethod.Post, $"materials/{id}/trash", cancellationToken).ConfigureAwait(false);
        _notifier?.Notify(CatalogArea.Materials);
    }

    public async Task RestoreAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await _catalog.SendAsync(System.Net.Http.HttpMethod.Post, $"materials/{id}/restore", cancellationToken).ConfigureAwait(false);
        _notifier?.Notify(CatalogArea.Materials);
    }

    /// <summary>
    /// The returned hash is the server's, so the caller can decide about the stored content after
    /// the row is purged.
    /// </summary>
    public async Task<string?> DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var purged = await _catalog.SendAsync<PurgedMaterial>(System.Net.Http.HttpMethod.Delete, $"materials/{id}", cancellationToken).ConfigureAwait(false);
        _notifier?.Notify(CatalogArea.Materials);
        // The hash may be null when the server reports none; an entirely empty body throws
        // instead.
        return purged.ContentHash;
    }

    /// <summary>
    /// Purging trashed rows by cutoff throws on every call here; the mirror has no route for it.
    /// </summary>
    public Task<IReadOnlyList<string>> DeleteTrashedBeforeAsync(DateTime cutoff, CancellationToken cancellationToken = default)
        => throw CatalogMirror.NotMirrored<IMaterialRepository>();
}

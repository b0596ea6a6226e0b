/*
 * Implements the catalog repository interfaces by turning each call into a request on the shared
 * CatalogHttpClient, with paths built from ids and query strings. After a write succeeds, Notify
 * is called on the optional ICatalogNotifier for every catalog area the change touches, so a
 * delete or purge of a parent also signals its child area. If the request throws, nothing is
 * signalled. Adds copy the server's identity fields back into the caller's object. Several members
 * make no request and throw instead. Settings are split by key scope between a local
 * MachineSettingsStore and the server.
 */
using ZalviRel.CatalogClient.Http;
using ZalviRel.Core.Catalog;
using ZalviRel.Core.Configuration.Settings;
using ZalviRel.Core.Enums;
using ZalviRel.Core.Models.Assets;
using ZalviRel.Core.Models.Collections;
using ZalviRel.Core.Models.Shootings;
using ZalviRel.Interfaces.Repositories;
namespace ZalviRel.CatalogClient.Repositories;
/// <summary>
/// Репозитории каталога поверх <c>CatalogHttpClient</c>: клиент — тонкий, источник истины — сервер.
/// </summary>
public sealed class ApiProjectRepository(CatalogHttpClient client, ICatalogNotifier? notifier = null) : IProjectRepository
{
    /// <summary>
    /// The repository keeps no list of its own. Each call issues a new GET on "projects" and
    /// returns whatever the server sends.
    /// </summary>
    public async Task<IReadOnlyList<Project>> GetAllAsync(CancellationToken cancellationToken = default) =>
        await client.GetAsync<List<Project>>("projects", cancellationToken);

    public async Task<int> CountAsync(CancellationToken cancellationToken = default) =>
        await client.GetAsync<int>("projects/count", cancellationToken);

    /// <summary>
    /// The result type is nullable, and the call goes through GetOrNullAsync rather than GetAsync,
    /// so callers must handle null for an id.
    /// </summary>
    public async Task<Project?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) =>
        await client.GetOrNullAsync<Project>($"projects/{id}", cancellationToken);

    // Навигацию Client клиент не шлёт.
    public async Task AddAsync(Project project, CancellationToken cancellationToken = default)
    {
        // Null is rejected before anything is sent. The caller's object is then changed in place:
        // its Client navigation is cleared and stays null after the call returns.
        ArgumentNullException.ThrowIfNull(project);
        project.Client = null;
        // Сервер — источник истины для идентичности: Id, Created/LastModified и ConcurrencyToken
        // переносятся в клиентскую инстанцию — иначе следующий Update улетит с пустым ConcurrencyToken.
        var added = await client.PostAsync<Project, Project>("projects", project, cancellationToken);
        // Only these four fields are copied from the server's reply, and any other value the
        // server sets on the new record is not reflected here. Example: after the call, project.Id
        // holds the server-assigned Id, so a following UpdateAsync goes to projects/{that Id} and
        // carries the fresh ConcurrencyToken.
        project.Id = added.Id;
        project.Created = added.Created;
        project.LastModified = added.LastModified;
        project.ConcurrencyToken = added.ConcurrencyToken;
        // Reached only if the POST did not throw. When no notifier was passed to the constructor,
        // nothing is signalled.
        notifier?.Notify(CatalogArea.Projects);
    }

    public async Task UpdateAsync(Project project, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(project);
        // The navigation is cleared as in AddAsync. The PUT path is built from project.Id, so the
        // instance must already carry the Id the server knows. The Project returned by SendAsync
        // is not applied to the instance.
        project.Client = null;
        await client.SendAsync<Project>(HttpMethod.Put, $"projects/{project.Id}", project, cancellationToken);
        notifier?.Notify(CatalogArea.Projects);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Both Notify calls below run only after the DELETE completes without an exception.
        await client.SendAsync(HttpMethod.Delete, $"projects/{id}", cancellationToken);
        // Проект уводит с собой свои съёмки.
        notifier?.Notify(CatalogArea.Projects);
        notifier?.Notify(CatalogArea.Shootings);
    }

    /// <summary>
    /// Reads "projects/deleted", the list side of the soft delete that RestoreAsync undoes through
    /// "projects/{id}/restore".
    /// </summary>
    public async Task<IReadOnlyList<Project>> GetDeletedAsync(CancellationToken cancellationToken = default) =>
        await client.GetAsync<List<Project>>("projects/deleted", cancellationToken);

    public async Task RestoreAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await client.SendAsync(HttpMethod.Post, $"projects/{id}/restore", cancellationToken);
        notifier?.Notify(CatalogArea.Projects);
        notifier?.Notify(CatalogArea.Shootings); // восстановленный проект вернул свои съёмки в каталог
    }

    // Деструктивно и НЕОБРАТИМО.
    public async Task<IReadOnlyList<Asset>> PurgeAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // The assets come from the server's response and are returned unchanged after Projects and
        // Shootings are signalled.
        var assets = await client.SendAsync<IReadOnlyList<Asset>>(HttpMethod.Delete, $"projects/{id}/purge", cancellationToken);
        notifier?.Notify(CatalogArea.Projects);
        notifier?.Notify(CatalogArea.Shootings); // стёртый проект увёл с собой свои съёмки
        return assets;
    }
}

/// <summary>
/// Routes each setting by SettingScopes.Of(key). Machine keys stay in MachineSettingsStore and
/// Server keys are never sent. Keys of any other scope are read and written on the server under
/// settings/{escaped key}.
/// </summary>
public sealed class ApiSettingsRepository(CatalogHttpClient client, MachineSettingsStore machineSettings) : ISettingsRepository
{
    /// <summary>
    /// False matches the Server branches below: GetValueAsync answers null and SetValueAsync throws
    /// for such keys.
    /// </summary>
    public bool SupportsServerScopedValues => false;

    // Настройки ПК — локальные (MachineSettingsStore).
    public async Task<string?> GetValueAsync(string key, CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace key throws before the scope lookup, so SettingScopes.Of
        // never sees such a key.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        return SettingScopes.Of(key) switch
        {
            SettingScope.Machine => await machineSettings.GetAsync(key, cancellationToken),
            // Сервер-скоупная настройка клиенту недоступна → «не задано».
            SettingScope.Server => null,
            _ => await client.GetOrNullAsync<string?>(Path(key), cancellationToken),
        };
    }

    public async Task SetValueAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        // The value may be empty but not null. Only the key must contain non-whitespace
        // characters.
        ArgumentNullException.ThrowIfNull(value);
        // Machine returns early and Server throws, so only keys of any other scope fall through to
        // the PUT after the switch.
        switch (SettingScopes.Of(key))
        {
            case SettingScope.Machine: // ПК-ключ не улетает на сервер
                await machineSettings.SetAsync(key, value, cancellationToken);
                return;
            case SettingScope.Server:
                // The exception is built by CatalogMirror.NotMirrored and thrown here, so a
                // server-scoped key is written neither locally nor remotely.
                throw CatalogMirror.NotMirrored<ISettingsRepository>(nameof(SetValueAsync));
        }
        // The string value is the request body, sent to the same path GetValueAsync reads from.
        await client.SendAsync(HttpMethod.Put, Path(key), value, cancellationToken);
    }

    /// <summary>
    /// Escaping keeps the key as one path segment. Example: key "ui/theme lang" becomes
    /// "settings/ui%2Ftheme%20lang", so the slash does not add a segment.
    /// </summary>
    private static string Path(string key) => "settings/" + Uri.EscapeDataString(key);
}

/// <summary>
/// Covers upload access records and the upload queue. Each successful write signals
/// CatalogArea.Uploads. The members not served here throw NotSupportedException or the NotMirrored
/// exception and make no request.
/// </summary>
public sealed class ApiUploadRepository(CatalogHttpClient catalog, ICatalogNotifier? notifier = null) : IUploadRepository
{
    // Доступ по коду сверяет только сервер; поиск доступа по коду или id здесь не поддерживается.
    public async Task<UploadAccess?> GetAccessByClientAsync(Guid clientId, CancellationToken cancellationToken = default) =>
        await catalog.GetOrNullAsync<UploadAccess>($"uploads/access/by-client/{clientId}", cancellationToken);

    /// <summary>
    /// The throw is in a non-async expression body, so the exception is raised at the call itself
    /// rather than stored in a returned task; the same holds for the other throwing members.
    /// </summary>
    public Task<UploadAccess?> GetAccessAsync(Guid id, CancellationToken cancellationToken = default) => throw new NotSupportedException(nameof(GetAccessAsync));

    public Task<UploadAccess?> GetAccessByCodeAsync(string typedCode, CancellationToken cancellationToken = default) => throw new NotSupportedException(nameof(GetAccessByCodeAsync));

    public async Task AddAccessAsync(UploadAccess access, CancellationToken cancellationToken = default)
    {
        // Nothing is cleared on the access object before it is sent, unlike the project and
        // shooting adds.
        ArgumentNullException.ThrowIfNull(access);
        // Сервер — источник истины для идентичности записи (Id, Created, LastModified,
        // ConcurrencyToken): переносим их в клиентскую копию.
        var added = await catalog.PostAsync<UploadAccess, UploadAccess>("uploads/access", access, cancellationToken);
        // Same copy-back as ApiProjectRepository.AddAsync, so a later UpdateAccessAsync targets
        // the server's Id with the current ConcurrencyToken.
        access.Id = added.Id;
        access.Created = added.Created;
        access.LastModified = added.LastModified;
        access.ConcurrencyToken = added.ConcurrencyToken;
        notifier?.Notify(CatalogArea.Uploads);
    }

    public async Task UpdateAccessAsync(UploadAccess access, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(access);
        // This uses the SendAsync overload without a response type, so nothing from the reply
        // reaches the access object.
        await catalog.SendAsync(HttpMethod.Put, $"uploads/access/{access.Id}", access, cancellationToken);
        notifier?.Notify(CatalogArea.Uploads);
    }

    public async Task DeleteAccessAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await catalog.SendAsync(HttpMethod.Delete, $"uploads/access/{id}", cancellationToken);
        notifier?.Notify(CatalogArea.Uploads);
    }

    // Очередь догрузки: клиент её читает; добавление и отметка получения на клиенте не поддерживаются.

    public Task<IReadOnlyCollection<Guid>> GetAllItemIdsAsync(CancellationToken cancellationToken = default) => throw CatalogMirror.NotMirrored<IUploadRepository>(nameof(GetAllItemIdsAsync));

    /// <summary>
    /// With a clientId, the path gets a query string: "uploads/items?clientId=" followed by the id
    /// in Guid's default hyphenated form. With null, all items are requested from "uploads/items".
    /// </summary>
    public async Task<IReadOnlyList<UploadItem>> GetItemsAsync(Guid? clientId = null, CancellationToken cancellationToken = default) =>
        await catalog.GetAsync<List<UploadItem>>(clientId is { } cid ? $"uploads/items?clientId={cid}" : "uploads/items", cancellationToken);

    public async Task<UploadItem?> GetItemAsync(Guid id, CancellationToken cancellationToken = default) =>
        await catalog.GetOrNullAsync<UploadItem>($"uploads/items/{id}", cancellationToken);

    public Task AddItemsAsync(IReadOnlyList<UploadItem> items, CancellationToken cancellationToken = default) => throw new NotSupportedException(nameof(AddItemsAsync));

    public Task MarkReceivedAsync(IReadOnlyList<Guid> ids, CancellationToken cancellationToken = default) => throw new NotSupportedException(nameof(MarkReceivedAsync));

    // Удаление элемента очереди — через серверный endpoint.
    public async Task DeleteItemAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Signals Uploads after the DELETE, the same as DeleteAccessAsync does for access records.
        await catalog.SendAsync(HttpMethod.Delete, $"uploads/items/{id}", cancellationToken);
        notifier?.Notify(CatalogArea.Uploads);
    }

    /// <summary>
    /// No parameter is sent. The number is whatever the server reports for "uploads/items/count".
    /// </summary>
    public async Task<int> CountReceivedAsync(CancellationToken cancellationToken = default) =>
        await catalog.GetAsync<int>("uploads/items/count", cancellationToken);

    public Task<PendingUploadTotals> GetPendingTotalsAsync(Guid clientId, CancellationToken cancellationToken = default) => throw new NotSupportedException(nameof(GetPendingTotalsAsync));
}

/// <summary>
/// Shooting repository. Writes signal Shootings, and purge also signals Assets. A lock attempt
/// signals only when the lock is acquired. Two members throw without contacting the server.
/// </summary>
public sealed class ApiShootingRepository(CatalogHttpClient client, ICatalogNotifier? notifier = null) : IShootingRepository
{
    public async Task<IReadOnlyList<Shooting>> GetAllAsync(CancellationToken cancellationToken = default) =>
        await client.GetAsync<List<Shooting>>("shootings", cancellationToken);

    public async Task<int> CountAsync(CancellationToken cancellationToken = default) =>
        await client.GetAsync<int>("shootings/count", cancellationToken);

    /// <summary>
    /// CatalogQuery builds "shootings/query" plus parameters from the four filters. Ids go through
    /// Add and the production dates through AddDate, and ToString yields the final relative path.
    /// </summary>
    public async Task<IReadOnlyList<Shooting>> QueryAsync(
        Guid? clientId = null, Guid? projectId = null,
        DateTime? productionFrom = null, DateTime? productionTo = null,
        CancellationToken cancellationToken = default) =>
        await client.GetAsync<List<Shooting>>(
            new CatalogQuery("shootings/query")
                .Add("clientId", clientId).Add("projectId", projectId)
                .AddDate("productionFrom", productionFrom).AddDate("productionTo", productionTo)
                .ToString(),
            cancellationToken);

    public async Task<Shooting?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) =>
        await client.GetOrNullAsync<Shooting>($"shootings/{id}", cancellationToken);

    // Навигации Client/Project клиент не шлёт.
    public async Task AddAsync(Shooting shooting, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(shooting);
        // Both navigations are cleared on the caller's object before the POST and stay null
        // afterwards.
        shooting.Client = null;
        shooting.Project = null;
        // Как в ApiProjectRepository.AddAsync: Id/Created/LastModified/ConcurrencyToken — в клиентскую инстанцию.
        var added = await client.PostAsync<Shooting, Shooting>("shootings", shooting, cancellationToken);
        // The copied Id is what UpdateAsync, the editing-lock calls and the backup marks later put
        // into their paths.
        shooting.Id = added.Id;
        shooting.Created = added.Created;
        shooting.LastModified = added.LastModified;
        shooting.ConcurrencyToken = added.ConcurrencyToken;
        notifier?.Notify(CatalogArea.Shootings);
    }

    public async Task EnsureUnsortedAsync(string title, CancellationToken cancellationToken = default)
    {
        // The title travels as a query parameter on a POST with no body. Shootings is signalled
        // after every call that does not throw, whatever the server did.
        await client.SendAsync(HttpMethod.Post, new CatalogQuery("shootings/ensure-unsorted")
            .Add("title", title).ToString(), cancellationToken);
        notifier?.Notify(CatalogArea.Shootings);
    }

    public async Task UpdateAsync(Shooting shooting, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(shooting);
        shooting.Client = null;
        shooting.Project = null; // навигации не шлём
        // Navigations are cleared as in AddAsync. The reply typed as Shooting is not copied back
        // into the instance.
        await client.SendAsync<Shooting>(HttpMethod.Put, $"shootings/{shooting.Id}", shooting, cancellationToken);
        notifier?.Notify(CatalogArea.Shootings);
    }

    public async Task<bool> TryAcquireEditingLockAsync(Guid shootingId, Guid owner, string ownerName, bool takeOver, Guid? hostId = null, CancellationToken cancellationToken = default)
    {
        // The body bundles owner, display name, takeOver and the optional hostId. The server's
        // bool answer is the result, and false returns without notifying.
        var acquired = await client.SendAsync<CatalogRequests.EditingLock, bool>(
            HttpMethod.Put, $"shootings/{shootingId}/editing-lock",
            new CatalogRequests.EditingLock(owner, ownerName, takeOver, hostId), cancellationToken);
        if (acquired) notifier?.Notify(CatalogArea.Shootings); // захват изменил съёмку
        return acquired;
    }

    public async Task ReleaseEditingLockAsync(Guid shootingId, Guid owner, CancellationToken cancellationToken = default)
    {
        // The owner id is part of the path, so the release names the holder whose lock is dropped.
        await client.SendAsync(HttpMethod.Delete, $"shootings/{shootingId}/editing-lock/{owner}", cancellationToken);
        notifier?.Notify(CatalogArea.Shootings);
    }

    public Task RenewEditingLocksAsync(Guid owner, Guid hostId, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException(nameof(RenewEditingLocksAsync));

    public async Task SetLightroomBackedUpAsync(Guid shootingId, DateTime backedUpAt, CancellationToken cancellationToken = default)
    {
        // backedUpAt is sent as given in the LightroomBackedUp body; no time-zone conversion
        // happens here.
        await client.SendAsync(HttpMethod.Put, $"shootings/{shootingId}/lightroom-backup",
            new CatalogRequests.LightroomBackedUp(backedUpAt), cancellationToken);
        notifier?.Notify(CatalogArea.Shootings);
    }

    // Отметка бэкапа Resolve-библиотеки — как SetLightroomBackedUpAsync.
    public async Task SetResolveBackedUpAsync(Guid shootingId, DateTime backedUpAt, CancellationToken cancellationToken = default)
    {
        await client.SendAsync(HttpMethod.Put, $"shootings/{shootingId}/resolve-backup",
            new CatalogRequests.ResolveBackedUp(backedUpAt), cancellationToken);
        notifier?.Notify(CatalogArea.Shootings);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // A plain delete signals only Shootings, while PurgeAsync also signals Assets.
        await client.SendAsync(HttpMethod.Delete, $"shootings/{id}", cancellationToken);
        notifier?.Notify(CatalogArea.Shootings);
    }

    // Корзина каталога: удалённые съёмки можно восстановить.
    public async Task<IReadOnlyList<Shooting>> GetDeletedAsync(CancellationToken cancellationToken = default) =>
        await client.GetAsync<List<Shooting>>("shootings/deleted", cancellationToken);

    public async Task RestoreAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Restoring signals only Shootings, unlike the project restore, which signals both areas.
        await client.SendAsync(HttpMethod.Post, $"shootings/{id}/restore", cancellationToken);
        notifier?.Notify(CatalogArea.Shootings);
    }

    // Не участвует в клиентском зеркале.
    public Task<IReadOnlyCollection<Guid>> GetAllIdsAsync(CancellationToken cancellationToken = default) => throw CatalogMirror.NotMirrored<IShootingRepository>(nameof(GetAllIdsAsync));

    // Деструктивно и НЕОБРАТИМО: сервер возвращает список уничтоженных ассетов.
    public async Task<IReadOnlyList<Asset>> PurgeAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // Returns the server's list of destroyed assets unchanged, after both areas are signalled.
        var assets = await client.SendAsync<IReadOnlyList<Asset>>(HttpMethod.Delete, $"shootings/{id}/purge", cancellationToken);
        notifier?.Notify(CatalogArea.Shootings);
        notifier?.Notify(CatalogArea.Assets); // стёртая съёмка увела с собой свои ассеты
        return assets;
    }

    // Сервер — источник истины, клиент только читает.
    public async Task<IReadOnlyDictionary<Guid, ShootingBackupState>> QueryBackupStatesAsync(
        Guid? shootingId = null, Guid? presentOnHostId = null, CancellationToken cancellationToken = default) =>
        await client.GetAsync<Dictionary<Guid, ShootingBackupState>>(
            new CatalogQuery("shootings/backup-states")
                .Add("shootingId", shootingId).Add("presentOnHostId", presentOnHostId)
                .ToString(),
            cancellationToken);

    // Сервер — источник истины; клиент только читает.
    public async Task<IReadOnlyDictionary<Guid, IReadOnlyList<CopyPlaceSummary>>> QueryCopyPlacesAsync(CancellationToken cancellationToken = default) =>
        (await client.GetAsync<Dictionary<Guid, List<CopyPlaceSummary>>>("shootings/copy-places", cancellationToken))
        .ToDictionary(entry => entry.Key, entry => (IReadOnlyList<CopyPlaceSummary>)entry.Value);
}

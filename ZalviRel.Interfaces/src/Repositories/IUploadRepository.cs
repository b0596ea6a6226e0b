using ZalviRel.Core.Models.Collections;

namespace ZalviRel.Interfaces.Repositories;

/// <summary>
/// The photographer collection and the access codes for sending one back.
/// </summary>
public interface IUploadRepository
{
    // --- Access codes -------------------------------------------------

    /// <summary>The saved code of a client, active or not, or <c>null</c> if there is none.</summary>
    Task<UploadAccess?> GetAccessByClientAsync(Guid clientId, CancellationToken cancellationToken = default);

    /// <summary>The code with the given id, or <c>null</c>.</summary>
    Task<UploadAccess?> GetAccessAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>The active code whose normalized form matches, or <c>null</c>.</summary>
    Task<UploadAccess?> GetAccessByCodeAsync(string typedCode, CancellationToken cancellationToken = default);

    /// <summary>Adds a new code.</summary>
    Task AddAccessAsync(UploadAccess access, CancellationToken cancellationToken = default);

    /// <summary>Saves a code's name, validity window and active flag.</summary>
    Task UpdateAccessAsync(UploadAccess access, CancellationToken cancellationToken = default);

    /// <summary>Removes the code. Its unused grants go with it; its collection does not.</summary>
    Task DeleteAccessAsync(Guid id, CancellationToken cancellationToken = default);

    // --- Items --------------------------------------------------------

    /// <summary>The collection, oldest grant first; for one client when <paramref name="clientId"/> is given.</summary>
    Task<IReadOnlyList<UploadItem>> GetItemsAsync(Guid? clientId = null, CancellationToken cancellationToken = default);

    /// <summary>Every item id already granted, to drop repeats before a new batch is written.</summary>
    Task<IReadOnlyCollection<Guid>> GetAllItemIdsAsync(CancellationToken cancellationToken = default);

    /// <summary>The item with the given id, or <c>null</c>.</summary>
    Task<UploadItem?> GetItemAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Adds the grants.</summary>
    Task AddItemsAsync(IReadOnlyList<UploadItem> items, CancellationToken cancellationToken = default);

    /// <summary>Stamps each item as handed into the post-production queue; ids that no item has are ignored.</summary>
    Task MarkReceivedAsync(IReadOnlyList<Guid> ids, CancellationToken cancellationToken = default);

    /// <summary>Removes the grant; the asset and its file are left alone.</summary>
    Task DeleteItemAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>How many grants have been received, across all clients.</summary>
    Task<int> CountReceivedAsync(CancellationToken cancellationToken = default);

    /// <summary>What a client still has to upload.</summary>
    Task<PendingUploadTotals> GetPendingTotalsAsync(Guid clientId, CancellationToken cancellationToken = default);
}

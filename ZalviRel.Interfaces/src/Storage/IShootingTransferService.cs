using ZalviRel.Core.Storage.Transfer;

namespace ZalviRel.Interfaces.Storage;

/// <summary>
/// Whole-shooting moves between this Mac's storage and the collaboration remote: uploading a
/// shooting, listing what's published, pulling one down, giving one up. Local paths stay the
/// working format.
/// </summary>
public interface IShootingTransferService
{
    /// <summary>Uploads a shooting's items and manifest to the remote.</summary>
    Task<ShootingTransferResult> PushAsync(
        Guid shootingId,
        IProgress<ShootingTransferProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>Every shooting published on the remote.</summary>
    Task<IReadOnlyList<RemoteShooting>> ListRemoteAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Copies a published shooting down into this Mac's working format.
    /// </summary>
    Task<ShootingTransferResult> PullAsync(
        Guid shootingId,
        bool includeArchived = false,
        IProgress<ShootingTransferProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>Removes a shooting from the remote.</summary>
    Task RemoveRemoteAsync(
        Guid shootingId,
        CancellationToken cancellationToken = default);
}

using ZalviRel.Core.Storage.LightroomCatalog;

namespace ZalviRel.Interfaces.Storage;

/// <summary>
/// The host's Lightroom catalog on the archive — the generation chain,
/// and the client's restore of it. One shooting's catalog travels as a generation chain on
/// catalog traffic.
/// </summary>
public interface ILightroomCatalogTransfer
{
    /// <summary>
    /// Pushes generation-hashed catalog files to the machine's <c>LightroomCatalog/&lt;shootingId&gt;/</c>
    /// folder. The machine extends the chain atomically (upload, verify size and hash, switch the
    /// anchor, delete the superseded objects) and answers what it holds now — the contract of
    /// <c>PushLightroomCatalogAsync</c> —
    /// or <c>null</c> when the machine was unreachable or answered something else.
    /// </summary>
    /// <remarks>
    /// The <paramref name="expectedCloudHash"/> check needs no extra round trip: the machine's answer
    /// carries its own cloud hash, so agreement ends the push at zero requests.
    /// Files already on the machine under that very hash are skipped instead of re-uploaded.
    /// <para/>
    /// Collection preconditions for such a push live on the caller, not the interface.
    /// </remarks>
    Task<LightroomCatalogPushResult?> PushLightroomCatalogAsync(
        Guid shootingId,
        IReadOnlyList<LightroomCatalogUpload> files,
        bool complete,
        string expectedCloudHash,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Restores the shooting's Lightroom catalog from the archive: the machine is the authority
    /// over what exists (its <c>LightroomCatalog/&lt;shootingId&gt;/</c> folder), the database
    /// over which name it carries — the chain anchor's original — and the shooting's
    /// <c>lightroomCatalogHash</c> pins the expected content, so nothing is downloaded twice.
    /// <paramref name="mode"/> says what a present but different catalog is worth.
    /// </summary>
    Task<LightroomCatalogRestoreResult> RestoreLightroomCatalogAsync(
        Guid shootingId,
        string shootingFolder,
        LightroomCatalogRestoreMode mode,
        CancellationToken cancellationToken = default);
}

using ZalviRel.Core.Media.Publishing;

namespace ZalviRel.Interfaces.Media;

/// <summary>
/// Spreads a shooting's Resolve-target media to every authorised editing workstation exactly once:
/// each asset's bytes, and the sources manifest describing the
/// remix — composed by the host on the editing application's behalf from the Resolve project
/// manager and its proxy jobs, which this tool-owned Resolve startup prepares inside its
/// shooting turn — with path records that allow offline path conform. Never the shooting's
/// rename batches.
/// </summary>
public interface IMediaCachePublisher
{
    /// <summary>
    /// Asks for one shooting's media to be pushed to editing-app storage, one remix at a time
    /// with preview in its own turn through the shared preparation
    /// stage; one request covers however many withdrawn sets the shooting has accumulated into
    /// its current one — each pushed exactly once. Waits its own turn when a render holds the
    /// storage: the asker is a person who pressed the button, and a refusal tells them nothing
    /// worth reading. At most one request ever waits; further ones share it.
    /// </summary>
    Task<MediaPublishResult> PublishShootingAsync(
        Guid shootingId,
        IProgress<MediaPublishProgress> progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>Publishes one derivative byte body from the web publisher's stable UUIDv7 storage key.</summary>
    Task UploadRenditionAsync(string contentHash, CancellationToken cancellationToken = default);
}

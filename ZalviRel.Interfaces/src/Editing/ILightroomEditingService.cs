using ZalviRel.Core.Editing.Lightroom;
using ZalviRel.Core.Editing.Lightroom.Results;
using ZalviRel.Core.Storage.LightroomCatalog;

namespace ZalviRel.Interfaces.Editing;

/// <summary>
/// Opening, writing back, AI keywords and status for a shooting's Lightroom catalogue.
/// </summary>
public interface ILightroomEditingService
{
    /// <summary>
    /// Opens the selection's catalogue: restored from storage first — into its last workstation
    /// when it has one — unless Lightroom is already open on that file. <paramref name="catalog" />
    /// decides what a working file that already exists is: taken as it is, archived, or dropped
    /// for a fresh copy of the template.
    /// </summary>
    Task<LightroomOpenResult> OpenAsync(
        Guid shootingId,
        Guid owner,
        string ownerName,
        bool switchCatalog = false,
        bool takeOver = false,
        LightroomCatalogRestoreMode catalog = LightroomCatalogRestoreMode.UseWhatIsThere,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes the shooting's catalogue back in place of the source folder's working copy:
    /// Lightroom is closed, its catalogue
    /// folder zipped, and the archive replaces whatever is there now — folder and catalogue
    /// alike — by write-then-swap, reported into storage folder by folder, with <c>.previews</c>
    /// and logs left out.
    /// </summary>
    Task<LightroomReleaseResult> ReleaseOriginalsAsync(Guid shootingId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends the shooting's catalogue to the workbench's editor pipeline and writes the returned
    /// keywords back as <b>ZalviRel AI</b>. The returned catalogue is never accepted back.
    /// </summary>
    Task<LightroomAiKeywordsResult> WriteAiKeywordsAsync(Guid shootingId, CancellationToken cancellationToken = default);

    /// <summary>Stops the server-owned AI-keyword job for one shooting, then writes its catalogue back.</summary>
    Task StopAiKeywordsAsync(Guid shootingId, CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// Reports where the shooting's catalogue stands with Lightroom.
    /// </summary>
    Task<LightroomShootingStatus> GetStatusAsync(Guid shootingId, CancellationToken cancellationToken = default);
}

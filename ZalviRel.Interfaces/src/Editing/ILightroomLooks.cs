using ZalviRel.Core.Editing.Lightroom.Results;

namespace ZalviRel.Interfaces.Editing;

/// <summary>
/// Works out which of a shooting's photographs are missing rendered previews, and asks Lightroom
/// to render the ones still showing its grey placeholder —
/// the preview-only hook. A handled photograph says so in its <c>.lrcat</c> tile —
/// Lightroom's own rendered record — and a renamed file keeps that record under its old name, so
/// nothing on this side decides from file names.
/// </summary>
public interface ILightroomLooks
{
    /// <summary>
    /// Opens the shooting's <c>.lrcat</c> read-only and asks Lightroom for whatever has no
    /// rendered preview: the current Lightroom-owned rendered-file list, the standard development
    /// Look's real Lightroom query, and the display-view emergency preview. Every result streams
    /// back through the zalviRel event queue as <c>lightroom.look.applied</c>.
    /// <paramref name="switchCatalog" /> first restructures the folders to this tool's layout if
    /// Lightroom itself insists otherwise — only in the window a
    /// staff-attended server is open for.
    /// </summary>
    Task<LightroomLooksResult> RenderAsync(Guid shootingId, bool switchCatalog, CancellationToken cancellationToken = default);

    /// <summary>
    /// Waits for the shooting's Lightroom to close and then renders the same non-destructive built-in development Looks as
    /// <see cref="RenderAsync" />. The wait is the plugin's business, not this tool's: the socket closes with Lightroom,
    /// the remix settles every photograph on its own, and a person's still-open
    /// catalogue is never touched underneath them. Abandoning the wait abandons the work with it.
    /// </summary>
    void RenderWhenLightroomQuits(Guid shootingId);

    /// <summary>
    /// One shooting's turn at the shared Lightroom application — the same queue its final
    /// Keywords / Preview / non-destructive Looks step uses, made callable per shooting for the
    /// automatic preview path. The only Lightroom work
    /// this tool may do with nobody attending: the person holding the bridge is never made
    /// to wait, since their shooting is the one being rendered.
    /// </summary>
    Task RenderInTurnAsync(Guid shootingId, CancellationToken cancellationToken = default);
}

using ZalviRel.Core.Editing.Resolve.Render;
using ZalviRel.Core.Models.Renders;

namespace ZalviRel.Interfaces.Editing.Resolve;

/// <summary>Raw DaVinci Resolve renders, asked for <b>only when a client asks</b>.</summary>
/// <remarks>
/// A raw Resolve export over a whole shooting is the heaviest single thing this tool can do,
/// and Resolve — the one editing application the tool scripts — stays in
/// its turn for its entire length, with the bridge's transport and the
/// preference store held alongside it. None of that is spent unless a client has asked for the
/// card, and an order can always be placed but not yet answered: the editor may have no copy of the
/// media at all at that moment.
/// </remarks>
public interface IResolveRenders
{
    /// <summary>Reads Resolve's quality and codec lists for this shooting's project. Opens Resolve — nothing else.</summary>
    Task<ResolveRenderOptions> GetOptionsAsync(Guid shootingId, CancellationToken cancellationToken = default);

    /// <summary>Records an editor's order for the shooting's raw Resolve export.</summary>
    Task<ResolveRenderOrderResult> OrderAsync(
        Guid shootingId, ResolveRenderChoice choice, CancellationToken cancellationToken = default);

    /// <summary>
    /// This shooting's Resolve render already staged at its storage location
    /// — then the storage copy, followed down and matched — else renders it in this room's
    /// own turn from the media the remix's sources manifest holds. Takes the clip as imported, with
    /// the source's audio and timecode carried over: a Looks change is never burned into Resolve
    /// media, so fetching after editing never shows unapproved edits. Overwrites any partial
    /// download and verifies the render against the recorded digest; abandons silently when
    /// superseded during the turn. Returns the verified local file. Does nothing for a finished order.
    /// </summary>
    Task<string> FetchAsync(RenderOrder order, CancellationToken cancellationToken = default);
}

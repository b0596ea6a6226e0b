namespace ZalviRel.Core.Editing.Resolve;

/// <summary>The outcome of an "Open" run on a device host — what the Host device reports back to
/// the initiating device host as a resolve_progress stream item. ProjectName and ImportedClipCount
/// are constant across the run; Status and ErrorDetail carry the terminal outcome (populated only
/// when Status is Failed).</summary>
/// <remarks>WithoutOriginals means originals were not on the Host's disk at run time — Resolve
/// ingested the rendered substitutes (WavRender) in their place, and the Initiator device host
/// knows this <i>before</i> it launches Resolve: it derived it from the Paths it just gathered
/// (<see cref="Render.RenderCache.IsOriginalFile"/>). Status reports that Resolve's own import
/// succeeded, not what it ingested — withheld, the Initiator device host would read a WavRender
/// fallback as a clean win. It rides the result (not "Progress") so an Initiator device host that
/// never saw the mid-run progress item still gets the truth. Default false: base gear, and every
/// pre-render device host — the wire format gains a field, not a rule.</remarks>
public sealed record DaVinciResolveOpenResult(
    DaVinciResolveOpenStatus Status,
    string ProjectName,
    int ImportedClipCount,
    string ErrorDetail,
    bool WithoutOriginals = false);

namespace ZalviRel.Core.Ingest.Relocation;

/// <summary>
/// What relocating a root would do, gathered before the operator confirms. A plan
/// whose <see cref="Refusal"/> is set names the first condition that stops it; the
/// rest of the fields are still filled in so the panel has something honest to show.
/// </summary>
public sealed record RootRelocationPlan(
    RootRelocationRefusal Refusal,
    int AssetCount,
    long Bytes,
    long RequiredBytes,
    long AvailableBytes,
    bool SameVolume,
    bool OtherHostsHoldFiles,
    IReadOnlyList<LeftBehindFolder> LeftBehind,
    string? LightroomCatalogOpenShooting = null)
{
    /// <summary>
    /// Any refusal blocks running, even though the other fields stay filled.
    /// </summary>
    public bool CanRun => Refusal == RootRelocationRefusal.None;

    /// <summary>
    /// An empty list gives zero; the sum is recomputed on every read, so panels reading it
    /// repeatedly walk the whole list each time.
    /// </summary>
    public long LeftBehindBytes => LeftBehind.Sum(folder => folder.Bytes);
}

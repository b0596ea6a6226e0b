using ZalviRel.Core.Enums.Assets;

namespace ZalviRel.Core.Ingest.Scan;

/// <summary>
/// How a file found by a refresh relates to a catalog entry that is no
/// longer active.
/// </summary>
public enum ReturningKind
{
    /// <summary>Retention Discarded: reported (its proxies are still in
    /// the daily backup) but never restored from disk — the
    /// app copy itself has been restored, brought back as not-eligible,
    /// and rides the daily backup to close the loop.</summary>
    InBin,

    /// <summary>Gone for good — no copies, no proxies. Routed per root
    /// kind at restore: archive → pair retag / RestoreEvent, bucket →
    /// download, only-copy-lost → LastSeenEvent + historical.</summary>
    Purged
}
